using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTreeManager
{
    /// <summary>Adds the optional model to the instance node that its TreeId names.</summary>
    Task AddProductOptionalModel(ProductOptionalModel optionalModel);

    Task RemoveProductOptionalModel(Guid treeId, Guid modelId);

    /// <summary>
    /// Adds to the instance tree under <paramref name="topTreeId"/> a node for each node of the template tree under
    /// <paramref name="sourceTopTreeId"/> that no node of it was made from; returns the added nodes.
    /// </summary>
    Task<List<ProductTree>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId);
}

public class ProductTreeManager : DomainService, IProductTreeManager
{
    private readonly IProductTreeRepository _productTreeRepository;
    private readonly IProductTemplateTreeRepository _productTemplateTreeRepository;
    private readonly IGuidGenerator _guidGenerator;

    public ProductTreeManager(IProductTreeRepository productTreeRepository,
        IProductTemplateTreeRepository productTemplateTreeRepository, IGuidGenerator guidGenerator)
    {
        _productTreeRepository = productTreeRepository;
        _productTemplateTreeRepository = productTemplateTreeRepository;
        _guidGenerator = guidGenerator;
    }

    public async Task AddProductOptionalModel(ProductOptionalModel optionalModel)
    {
        var tree = await _productTreeRepository.GetAsync(optionalModel.TreeId);
        tree.OptionalModels.Add(optionalModel);
        await _productTreeRepository.UpdateAsync(tree);
    }

    public async Task RemoveProductOptionalModel(Guid treeId, Guid modelId)
    {
        var tree = await _productTreeRepository.GetAsync(treeId);
        tree.OptionalModels.RemoveAll(x => x.ModelId == modelId);
        await _productTreeRepository.UpdateAsync(tree);
    }

    public Task<List<ProductTree>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId)
    {
        return TemplateTreeSync.AddMissingNodesAsync(_productTreeRepository, _productTemplateTreeRepository, topTreeId,
            sourceTopTreeId, (template, parentId) => ProductTree.CreateFromTemplate(_guidGenerator.Create(), template, parentId));
    }
}
