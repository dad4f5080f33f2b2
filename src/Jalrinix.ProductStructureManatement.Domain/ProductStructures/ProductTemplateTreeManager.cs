using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTemplateTreeManager
{
    /// <summary>Adds the optional model to the template node that its TreeId names.</summary>
    Task AddProductOptionalModel(ProductTemplateOptionalModel optionalModel);

    Task RemoveProductOptionalModel(Guid treeId, Guid modelId);

    /// <summary>
    /// Quotes the node: a copy of it and its subtree is inserted beside it, each copy pointing at the node it
    /// quotes, the top copy also naming the template quoted from; returns the copies.
    /// </summary>
    Task<List<ProductTemplateTree>> QuoteFromTemplateTreeAsync(Guid nodeId);

    /// <summary>
    /// Adds to the template tree under <paramref name="topTreeId"/> a node for each node of the template tree under
    /// <paramref name="sourceTopTreeId"/> that no node of it was made from; returns the added nodes.
    /// </summary>
    Task<List<ProductTemplateTree>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId);
}

public class ProductTemplateTreeManager : DomainService, IProductTemplateTreeManager
{
    private readonly IProductTemplateTreeRepository _productTemplateTreeRepository;
    private readonly IGuidGenerator _guidGenerator;

    public ProductTemplateTreeManager(IProductTemplateTreeRepository productTemplateTreeRepository, IGuidGenerator guidGenerator)
    {
        _productTemplateTreeRepository = productTemplateTreeRepository;
        _guidGenerator = guidGenerator;
    }

    public async Task AddProductOptionalModel(ProductTemplateOptionalModel optionalModel)
    {
        var tree = await _productTemplateTreeRepository.GetAsync(optionalModel.TreeId);
        tree.OptionalModels.Add(optionalModel);
        await _productTemplateTreeRepository.UpdateAsync(tree);
    }

    public async Task RemoveProductOptionalModel(Guid treeId, Guid modelId)
    {
        var tree = await _productTemplateTreeRepository.GetAsync(treeId);
        tree.OptionalModels.RemoveAll(x => x.ModelId == modelId);
        await _productTemplateTreeRepository.UpdateAsync(tree);
    }

    public async Task<List<ProductTemplateTree>> QuoteFromTemplateTreeAsync(Guid nodeId)
    {
        var source = await _productTemplateTreeRepository.GetAsync(nodeId);
        var top = await _productTemplateTreeRepository.GetAsync(x => x.Code == source.Code.Split(".")[0]);
        var nodeIds = new Dictionary<Guid, Guid> { [source.ParentId!.Value] = source.ParentId.Value };
        var quotes = new List<ProductTemplateTree>();
        foreach (var node in (await _productTemplateTreeRepository.GetChildrenAsync(nodeId, true, true)).Prepend(source))
        {
            var quote = ProductTemplateTree.CreateFromTemplate(_guidGenerator.Create(), node, nodeIds[node.ParentId!.Value]);
            quote.SetQuoteFromTemplateId(node.Id, node == source ? top.NodeName : null);
            quotes.Add(await _productTemplateTreeRepository.InsertAsync(quote));
            nodeIds[node.Id] = quote.Id;
        }

        return quotes;
    }

    public Task<List<ProductTemplateTree>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId)
    {
        return TemplateTreeSync.AddMissingNodesAsync(_productTemplateTreeRepository, _productTemplateTreeRepository,
            topTreeId, sourceTopTreeId,
            (template, parentId) => ProductTemplateTree.CreateFromTemplate(_guidGenerator.Create(), template, parentId));
    }
}
