/*
 * Serves the CRUD and tree operations for product template trees, which are hierarchies of nodes
 * keyed by dotted codes that can be bound to device models, enabled or disabled, reordered,
 * linked, quoted from other nodes, and can carry optional models and spare parts. Create, update
 * and delete go through the CrudAppService base. The other operations load nodes through the tree
 * repository and change them, either directly or through the tree and product managers. Subtree
 * operations select a node and its descendants by matching the node's Code as a string prefix. The
 * tree-reading methods build a DTO tree and then attach the trees of bound device models below it,
 * recursing with a per-path list of model ids so that a model already on the path is not expanded
 * again. Quoting and cancelling quotes also call the SOP and failure-mode services, resolved
 * lazily, so that their data follows the tree nodes.
 */
using Jalrinix.AuditLog.Core;
using Jalrinix.AuditLog.Core.DataWriter;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.Abp.Trees;
using Jalrinix.FailureModeManagement.FailureModes;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Jalrinix.WorkList.Sops;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.DeviceModelManagement.DeviceModels;
using Jalrinix.ProductStructureManatement.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

[Authorize]
public class ProductTemplateTreeAppService : CrudAppService<ProductTemplateTree, ProductTemplateTreeDto, Guid,
    ProductTemplateTreeRequestDto, ProductTemplateTreeCreateDto, ProductTemplateTreeUpdateDto>,
    IProductTemplateTreeAppService
{
    private readonly IJsonSerializer _jsonSerializer;
    private readonly IProductTemplateTreeRepository _productTemplateTreeRepository;
    private readonly IProductRepository _productRepository;
    private readonly IProductTemplateTreeManager _productTemplateTreeManager;
    private readonly IProductManager _productManager;
    private readonly EntityTypeHelper _entityTypeHelper;
    private readonly IHdAuditLogDataWriter _hdAuditLogDataWriter;

    /// <summary>
    /// The CrudAppService base checks these policy names inside its create, update and delete
    /// paths; DeleteAsync below checks DeletePolicyName itself because it queries and may delete
    /// nodes before it reaches base.DeleteAsync.
    /// </summary>
    protected override string CreatePolicyName { get; } = "ProductStructureManatement.ProductTemplateTree.Create";
    protected override string DeletePolicyName { get; } = "ProductStructureManatement.ProductTemplateTree.Delete";
    protected override string UpdatePolicyName { get; } = "ProductStructureManatement.ProductTemplateTree.Edit";
    
    public ProductTemplateTreeAppService(
        IJsonSerializer jsonSerializer,
        IProductManager productManager,
        IProductRepository productRepository,
        IProductTemplateTreeManager productTemplateTreeManager,
        IProductTemplateTreeRepository repository,
        EntityTypeHelper entityTypeHelper,
        IHdAuditLogDataWriter hdAuditLogDataWriter) : base(repository)
    {
        // These two settings make L[...] look up strings in this module's resource and make
        // ObjectMapper use this module's mapping configuration.
        LocalizationResource = typeof(ProductStructureManatementResource);
        ObjectMapperContext = typeof(ProductStructureManatementApplicationModule);
        _productTemplateTreeManager = productTemplateTreeManager;
        _jsonSerializer = jsonSerializer;
        _productManager = productManager;
        _productTemplateTreeRepository = repository;
        _productRepository = productRepository;
        _entityTypeHelper = entityTypeHelper;
        _hdAuditLogDataWriter = hdAuditLogDataWriter;
    }

    /// <summary>
    /// Builds the entity through the base mapper and then attaches the product, so a node can
    /// belong to a product directly, sit under a parent, or both.
    /// </summary>
    protected override async Task<ProductTemplateTree> MapToEntityAsync(ProductTemplateTreeCreateDto createInput)
    {
        // A node with neither a parent nor a product would be attached to nothing, so it is
        // rejected before any mapping is done.
        if (!createInput.ProductId.HasValue && !createInput.ParentId.HasValue)
        {
            throw new UserFriendlyException("必须指定【ParentId】或者【ProductId】至少一个");
        }

        var result = await base.MapToEntityAsync(createInput);
        if (createInput.ProductId.HasValue)
        {
            result.SetProductId(createInput.ProductId.Value);
        }

        return result;
    }

    [HdAuditLog("模型结构树", "创建")]
    public override async Task<ProductTemplateTreeDto> CreateAsync(ProductTemplateTreeCreateDto input)
    {
        return await base.CreateAsync(input);
    }

    [HdAuditLog("模型结构树", "更新")]
    public override async Task<ProductTemplateTreeDto> UpdateAsync(Guid id, ProductTemplateTreeUpdateDto input)
    {
        return await base.UpdateAsync(id, input);
    }

    [HdAuditLog("模型结构树", "删除")]
    public override async Task DeleteAsync(Guid id)
    {
        // The policy is checked here first because the quoted-subtree branch deletes without ever
        // calling base.DeleteAsync.
        await CheckPolicyAsync(DeletePolicyName);
        var tree = await _productTemplateTreeRepository.GetAsync(id);
        // A node that has QuoteFromTemplateId set but an empty QuoteFromTemplateName cannot be
        // deleted on its own; only the quote node, the one that has the name set, may be deleted.
        if (tree.QuoteFromTemplateId != null && tree.QuoteFromTemplateName.IsNullOrWhiteSpace())
        {
            throw new UserFriendlyException("请使用引用节点删除");
        }

        // Deleting a quote node removes it together with every node whose Code starts with its
        // Code, which means the whole quoted subtree, all in one save.
        if (tree.QuoteFromTemplateId != null && !tree.QuoteFromTemplateName.IsNullOrWhiteSpace())
        {
            var needRemoveTree = await _productTemplateTreeRepository.GetListAsync(x =>
                x.Code.StartsWith(tree.Code));
            await _productTemplateTreeRepository.DeleteManyAsync(needRemoveTree, true);
        }
        else
        {
            //如果有子节点则提示先删除子节点
            var childTrees = await _productTemplateTreeRepository.GetChildrenAsync(id, true, false);
            // Nodes that were not quoted are deleted one at a time, only once they have no direct
            // children (the call is non-recursive), so no node is left without its parent.
            if (childTrees.Any())
            {
                throw new UserFriendlyException("请先删除子节点");
            }

            await base.DeleteAsync(id);
        }
    }

    /// <summary>
    /// The children list returned by the second call is thrown away; the node is found first and
    /// mapped only after that call completes.
    /// </summary>
    public async Task<ProductTemplateTreeDto> GetWithChildrenAsync(Guid parentNodeId)
    {
        var node = await _productTemplateTreeRepository.FindAsync(parentNodeId);
        await _productTemplateTreeRepository.GetChildrenAsync(parentNodeId, true, true);

        return MapToGetOutputDto(node);
    }

    /// <summary>
    /// Returns a flat list with the parent node first, followed by its children: only direct
    /// children when Recursive is false, all descendants when it is true.
    /// </summary>
    public async Task<ListResultDto<ProductTemplateTreeDto>> GetTreesByParentNodeAsync(GetTreesByParentNodeRequestDto input)
    {
        var resultList = new List<ProductTemplateTree>();

        var node = await _productTemplateTreeRepository.FindAsync(input.ParentNodeId, false);
        if (node == null)
        {
            throw new UserFriendlyException(L["TreeNodeNotFound"], logLevel: LogLevel.Warning);
        }

        resultList.Add(node);
        var childLeafs =
            await _productTemplateTreeRepository.GetChildrenAsync(input.ParentNodeId, true, input.Recursive);
        resultList.AddRange(childLeafs);

        return new ListResultDto<ProductTemplateTreeDto>(resultList.Select(x => MapToGetOutputDto(x)).ToList());
    }

    /// <summary>
    /// Finds the product by its type and data id and returns that product's tree. If no product
    /// exists and the type is DeviceModel, a template tree is created on the spot for the device
    /// model, named after it, and is returned without any extra subtrees.
    /// </summary>
    public async Task<ProductTemplateTreeDto?> GetTreeAsync(GetTreeDto input)
    {
        var product = await _productRepository.FindAsync(x => x.DataType == input.ProductType && x.DataId == input.DataId);

        if (product == null)
        {
            if (input.ProductType == ProductType.DeviceModel)
            {
                // Any failure, whether while loading the device model or while creating its tree,
                // is logged and turned into a null result, so callers, including the recursion
                // below, must handle a null.
                try
                {
                    var deviceModelDto = await LazyServiceProvider.LazyGetRequiredService<IDeviceModelAppService>().GetAsync(input.DataId);

                    var templateTree = await _productManager.CreateTemplateTreeAsync(deviceModelDto.Name, input.ProductType, input.DataId);

                    return MapToGetOutputDto(templateTree.Tree);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    return null;
                }
            }

            return null;
        }

        // The enabled filter is passed only when IsEnabled is true; passing null leaves the
        // repository free to return enabled and disabled nodes alike.
        var node = await _productTemplateTreeRepository.GetTreeAsync(product.TreeId, input.IsEnabled ? true : null, input.BusinessType);

        node?.Sort();
        
        var result = MapToGetOutputDto(node);

        if (input.ContaineExtraChildTree)
        {
            // The queried DataId seeds the list of visited models, so a subtree that binds back to
            // the root model is not expanded again.
            await GetBindModelTreeAsync(
                input.ProductType,
                result,
                input.ContaineExtraChildTree,
                input.IsEnabled,
                input.BusinessType,
                new List<Guid>() { input.DataId });
        }

        return result;
    }

    /// <summary>
    /// Walks the DTO tree depth-first. For each child bound to a device model, it loads that
    /// model's tree into ChildObjectTree and then walks that tree as well. The child's own Children
    /// are then walked too.
    /// </summary>
    private async Task GetBindModelTreeAsync(
        ProductType productType,
        ProductTemplateTreeDto currentTreeDto,
        bool containeExtraChildTree = true,
        bool isEnabled = false,
        string? businessType = null,
        List<Guid>? deviceModelIds = null)
    {
        if (currentTreeDto != null && !currentTreeDto.Children.IsNullOrEmpty())
        {
            foreach (var childNode in currentTreeDto.Children)
            {
                // A model is expanded only when it differs from the parent's model and does not
                // appear in deviceModelIds. For example, with root model A, a child bound to B and
                // B's tree holding a node bound to A, the list at that point is [A, B], so A is
                // skipped and the loop ends.
                if (childNode.DeviceModelId != null && childNode.DeviceModelId != currentTreeDto.DeviceModelId &&
                    !deviceModelIds.Contains(childNode.DeviceModelId.Value))
                {
                    // ContaineExtraChildTree is false here so that GetTreeAsync does not expand on
                    // its own; this method drives the recursion and carries the visited list along
                    // with it.
                    var childTree = await GetTreeAsync(new GetTreeDto
                    {
                        ProductType = productType,
                        DataId = childNode.DeviceModelId.Value,
                        ContaineExtraChildTree = false,
                        IsEnabled = isEnabled,
                        BusinessType = businessType
                    });

                    childNode.ChildObjectTree = childTree;

                    // A new list is built for each expanded model, so models from one branch do
                    // not block sibling branches; only the ancestors on the current path count.
                    // When childTree is null, the call returns right away.
                    await GetBindModelTreeAsync(
                        productType,
                        childTree,
                        containeExtraChildTree,
                        isEnabled,
                        businessType,
                        new List<Guid>(deviceModelIds) { childNode.DeviceModelId.Value });
                }

                if (!childNode.Children.IsNullOrEmpty())
                {
                    // Nested plain nodes keep the same list because they stay inside the same
                    // model's tree.
                    await GetBindModelTreeAsync(
                        productType,
                        childNode,
                        containeExtraChildTree,
                        isEnabled,
                        businessType,
                        deviceModelIds);
                }
            }
        }
    }

    /// <summary>
    /// Works like GetTreeAsync, but it loads all descendants of the product's root node itself and
    /// sorts them. Disabled nodes are filtered out in memory when isEnabled is false, and bound
    /// models are expanded through GetChildDeviceModelTree.
    /// </summary>
    [UnitOfWork]
    public async Task<ProductTemplateTreeDto?> GetTreeByProductTypeAsync(
        ProductType productType,
        Guid dataId,
        bool containeExtraChildTree,
        bool isEnabled = true)
    {
        var product = await _productRepository.FindAsync(x => x.DataType == productType && x.DataId == dataId);
        if (product == null)
        {
            if (productType == ProductType.DeviceModel)
            {
                try
                {
                    var deviceModelDto = await LazyServiceProvider.LazyGetRequiredService<IDeviceModelAppService>().GetAsync(dataId);

                    var templateTree = await _productManager.CreateTemplateTreeAsync(deviceModelDto.Name, productType, dataId);

                    return MapToGetOutputDto(templateTree.Tree);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    return null;
                }
            }

            return null;
        }

        var node = await _productTemplateTreeRepository.FindAsync(x => x.Id == product.TreeId);

        if (node != null)
        {
            // The returned list is not used. The root node is sorted and mapped only after this
            // recursive load has run.
            await _productTemplateTreeRepository.GetChildrenAsync(node.Id, true, true);
            node.Sort();
        }

        var result = MapToGetOutputDto(node);

        if (!isEnabled)
        {
            // When isEnabled is false, every node whose IsEnabled is false is removed from the
            // DTO, and its whole subtree goes with it, since the subtree hangs under that node.
            RemoveDisableNodes(result);
        }

        List<Guid> deviceModelIds = new List<Guid>() { dataId };
        if (containeExtraChildTree)
        {
            await GetChildDeviceModelTree(
                productType,
                result,
                deviceModelIds,
                containeExtraChildTree,
                isEnabled);
        }

        return result;
    }

    /// <summary>
    /// The disabled children are first collected into a separate list and removed afterwards,
    /// because removing items from Children while enumerating it would break the enumeration.
    /// Recursion then runs only on the children that remain.
    /// </summary>
    private void RemoveDisableNodes(ProductTemplateTreeDto tree)
    {
        if (!tree.Children.IsNullOrEmpty())
        {
            var remove = new List<ProductTemplateTreeDto>();
            foreach (var child in tree.Children)
            {
                if (!child.IsEnabled)
                {
                    remove.Add(child);
                }
            }

            tree.Children.RemoveAll(remove);

            foreach (var child in tree.Children)
            {
                RemoveDisableNodes(child);
            }
        }
    }

    /// <summary>
    /// Works the same as GetBindModelTreeAsync, including the per-path copy of deviceModelIds, but
    /// it loads each bound model's tree through GetTreeByProductTypeAsync with
    /// containeExtraChildTree set to false, so the expansion stays under the control of this
    /// method.
    /// </summary>
    private async Task GetChildDeviceModelTree(
        ProductType productType,
        ProductTemplateTreeDto currentTreeDto,
        List<Guid> deviceModelIds,
        bool containeExtraChildTree = true,
        bool isEnabled = false)
    {
        if (currentTreeDto != null && !currentTreeDto.Children.IsNullOrEmpty())
        {
            foreach (var childNode in currentTreeDto.Children)
            {
                if (childNode.DeviceModelId != null && childNode.DeviceModelId != currentTreeDto.DeviceModelId &&
                    !deviceModelIds.Contains(childNode.DeviceModelId.Value))
                {
                    var childTree = await GetTreeByProductTypeAsync(
                        productType,
                        childNode.DeviceModelId.Value,
                        false,
                        isEnabled);

                    childNode.ChildObjectTree = childTree;

                    await GetChildDeviceModelTree(
                        productType,
                        childTree,
                        new List<Guid>(deviceModelIds) { childNode.DeviceModelId.Value },
                        containeExtraChildTree,
                        isEnabled);
                }

                if (!childNode.Children.IsNullOrEmpty())
                {
                    await GetChildDeviceModelTree(
                        productType,
                        childNode,
                        deviceModelIds,
                        containeExtraChildTree,
                        isEnabled);
                }
            }
        }
    }

    [HdAuditLog("模型结构树", "绑定模型")]
    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task BindDeviceModelAsync(TemplateTreeLinkDeviceModelDto input)
    {
        // An unknown tree id is ignored without any error.
        var tree = await _productTemplateTreeRepository.FindAsync(input.TreeId);
        if (tree == null)
        {
            return;
        }

        // An empty model list clears the binding and saves right away.
        if (!input.DeviceModels.Any())
        {
            tree.SetDeviceModel(null, null);
            await _productTemplateTreeRepository.UpdateAsync(tree, true);
            return;
        }

        // Only the first model in the list is bound, and any others are ignored.
        var deviceModelId = input.DeviceModels.First().Id;
        var deviceModelName = input.DeviceModels.First().Name;
        var parentCodes = tree.GetParentCodes();
        // The bind is refused when another node whose Code is among the codes from
        // tree.GetParentCodes() is already bound to the same model, so a model cannot be bound on
        // a node and also on one of those nodes.
        var exists = await _productTemplateTreeRepository.FirstOrDefaultAsync(x =>
            x.Id != tree.Id &&
            x.DeviceModelId != null && x.DeviceModelId.Value == deviceModelId &&
            parentCodes.Contains(x.Code));
        if (exists != null)
        {
            throw new UserFriendlyException(L["TheSameDeviceModelIsNotAllowedOnMultipleNodes"]);
        }

        tree.SetDeviceModel(deviceModelId, deviceModelName);
        await _productTemplateTreeRepository.UpdateAsync(tree, true);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task EnableAsync(Guid treeId)
    {
        var treeNode = await _productTemplateTreeRepository.FindAsync(treeId);
        if (treeNode == null)
        {
            throw new UserFriendlyException("树节点不存在！");
        }

        // Enabling a node also enables its disabled ancestors, so the node does not end up under a
        // disabled parent.
        List<ProductTemplateTree> treeNodes = new List<ProductTemplateTree>();
        await GetDisabledParentsAsync(treeNode, treeNodes);
        foreach (var node in treeNodes)
        {
            node.SetIsEnabled(true);
        }

        await _productTemplateTreeRepository.UpdateManyAsync(treeNodes, true);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task DisableAsync(Guid treeId)
    {
        var treeNode = await _productTemplateTreeRepository.FindAsync(treeId);
        if (treeNode == null)
        {
            throw new UserFriendlyException("树节点不存在！");
        }

        // The root cannot be disabled. Any other node is disabled together with every node whose
        // Code starts with its Code, that is, its whole subtree, in a single save.
        if (treeNode.ParentId == null)
        {
            throw new UserFriendlyException("根节点无法禁用！");
        }

        var treeNodes = await _productTemplateTreeRepository.GetListAsync(x => x.Code.StartsWith(treeNode.Code));
        foreach (var node in treeNodes)
        {
            node.SetIsEnabled(false);
        }

        await _productTemplateTreeRepository.UpdateManyAsync(treeNodes, true);
    }

    /// <summary>
    /// Collects the node and then each parent above it, stopping at the first node that is already
    /// enabled or has no parent. The root is therefore never collected. For example, with root &gt;
    /// A(off) &gt; B(off) &gt; C(off), enabling C collects [C, B, A]; if B were on, only [C] would
    /// be collected.
    /// </summary>
    private async Task GetDisabledParentsAsync(ProductTemplateTree treeNode, List<ProductTemplateTree> treeNodes)
    {
        if (treeNode.ParentId == null)
        {
            return;
        }

        if (treeNode.IsEnabled)
        {
            return;
        }

        treeNodes.Add(treeNode);
        var parent = await _productTemplateTreeRepository.FindAsync(treeNode.ParentId.Value);
        await GetDisabledParentsAsync(parent, treeNodes);
    }

    /// <summary>
    /// Rebuilds SortNum for every node at the source's Level whose Code starts with the first
    /// segment of the source's Code. This can include nodes under different parents at that depth.
    /// </summary>
    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task<List<ProductTemplateTreeDto>> ReOrderAsync(Guid sourceId, Guid targetId, int position)
    {
        #region 1.查出同一层级的所有节点

        var sourceTreeNode = await _productTemplateTreeRepository.GetAsync(sourceId);
        var firstCode = sourceTreeNode.Code.Split(".").First();

        var level = sourceTreeNode.Level;
        // Nodes are sorted by their current SortNum so that the positions in the list match the
        // stored order before the move.
        var nodes = await _productTemplateTreeRepository.GetListAsync(x => x.Code.StartsWith(firstCode) && x.Level == level);
        nodes = nodes.OrderBy(x => x.SortNum).ToList();

        #endregion

        #region 2.重排序

        // The source is picked again from the loaded list so that the instance reinserted below is
        // the same object that gets saved.
        sourceTreeNode = nodes.FirstOrDefault(x => x.Id == sourceId);
        var targetTreeNode = nodes.FirstOrDefault(x => x.Id == targetId);

        nodes.RemoveAll(x => x.Id == sourceId);

        if (position != (int)DropPosition.Inside)
        {
            // The source is removed before the target's index is found, so the index already
            // accounts for the removal. For example, [X, S, Y, T] minus S gives [X, Y, T]; After T
            // inserts at 2 + 1 = 3, giving [X, Y, T, S]. Any other non-Inside position inserts at
            // index 2, giving [X, Y, S, T].
            if (position == (int)DropPosition.After)
            {
                nodes.Insert(nodes.IndexOf(targetTreeNode) + 1, sourceTreeNode);
            }
            else
            {
                nodes.Insert(nodes.IndexOf(targetTreeNode), sourceTreeNode);
            }
        }

        // Renumbers the list from 0 so the stored order has no gaps and no duplicates after the
        // move.
        var sortNum = 0;
        foreach (var node in nodes)
        {
            node.SortNum = sortNum;
            sortNum++;
        }

        await _productTemplateTreeRepository.UpdateManyAsync(nodes, true);

        #endregion

        return ObjectMapper.Map<List<ProductTemplateTree>, List<ProductTemplateTreeDto>>(nodes);
    }

    /// <summary>
    /// Links an existing top-level node under a parent; a node that already has a parent is
    /// rejected. Only the parent entity is changed and saved.
    /// </summary>
    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task LinkToAsync(LinkTreeToParentRequestDto input)
    {
        var parentNode = await _productTemplateTreeRepository.FindAsync(input.ParentNodeId);
        if (parentNode == null)
        {
            throw new UserFriendlyException(L["TreeNodeNotFound"], logLevel: LogLevel.Warning);
        }

        var childNode = await _productTemplateTreeRepository.FindAsync(input.ChildNodeId);
        if (childNode == null)
        {
            throw new UserFriendlyException(L["TreeNodeNotFound"], logLevel: LogLevel.Warning);
        }

        if (childNode.ParentId != null)
        {
            throw new UserFriendlyException("子节点必须是顶级节点");
        }

        parentNode.LinkChild(input.ChildNodeId);
        await _productTemplateTreeRepository.UpdateAsync(parentNode, true);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task UnLinkToAsync(UnLinkTreeToParentRequestDto input)
    {
        var parentNode = await _productTemplateTreeRepository.FindAsync(input.ParentNodeId);
        if (parentNode == null)
        {
            throw new UserFriendlyException(L["TreeNodeNotFound"], logLevel: LogLevel.Warning);
        }

        // The child id is passed to the parent as given, without checking that such a node exists.
        parentNode.UnLinkChild(input.ChildNodeId);
        await _productTemplateTreeRepository.UpdateAsync(parentNode, true);
    }

    [UnitOfWork]
    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task LinkDeviceModelAsync(TemplateTreeLinkDeviceModelDto input)
    {
        var tree = await _productTemplateTreeRepository.FindAsync(input.TreeId);
        List<ProductTemplateTree> nodes = new List<ProductTemplateTree>();

        for (int i = 0; i < input.DeviceModels.Count; i++)
        {
            var deviceModel = input.DeviceModels[i];
            // The loop index plus one goes into the constructor, so the children are numbered from
            // 1 in input order.
            var child = new ProductTemplateTree(
                GuidGenerator.Create(),
                deviceModel.Name,
                tree.SystemType,
                deviceModel.Name,
                tree.PositionNumber,
                tree.Id,
                i + 1,
                tree.Function,
                tree.Profession,
                tree.RMS,
                tree.FailureRate,
                CurrentTenant.Id);
            child.SetNodeLevel(tree.NodeLevel, tree.NodeLevelId);
            child.SetDeviceModel(deviceModel.Id, deviceModel.Name);

            nodes.Add(child);
        }

        // autoSave is false, so the insert relies on the unit of work started by [UnitOfWork] to
        // save when the method completes.
        await _productTemplateTreeRepository.InsertManyAsync(nodes, false);
    }

    [UnitOfWork]
    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task UnLinkDeviceModelAsync(TemplateTreeLinkDeviceModelDto input)
    {
        // Only direct children are searched (non-recursive); any child bound to one of the listed
        // models is deleted, and deeper nodes are left alone.
        var nodes = await _productTemplateTreeRepository.GetChildrenAsync(input.TreeId, true, false);
        foreach (var node in nodes)
        {
            if (node.DeviceModelId != null)
            {
                if (input.DeviceModels.Select(x => x.Id).Contains(node.DeviceModelId.Value))
                {
                    await _productTemplateTreeRepository.DeleteAsync(node, cancellationToken: default);
                }
            }
        }
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.OptionalModel.Create")]
    public async Task AddProductOptionalModel(ProductOptionalModelCreateDto input)
    {
        var optional = ObjectMapper.Map<ProductOptionalModelCreateDto, ProductTemplateOptionalModel>(input);
        await _productTemplateTreeManager.AddProductOptionalModel(optional);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.OptionalModel.Edit")]
    public async Task AddProductOptionalModels(ProductOptionalModelsCreateDto input)
    {
        // The target tree is taken from the first item, so the input must contain at least one
        // item, and all items are treated as belonging to that one tree.
        var tree = await _productTemplateTreeRepository.GetAsync(input.ProductOptionalModels[0].TreeId);
        if (tree == null)
        {
            throw new UserFriendlyException("Tree不存在！");
        }

        // Optional models whose SourceTemplateTreeId is null are removed first, so the incoming
        // list replaces them; models that have a source tree id are kept.
        tree.OptionalModels.RemoveAll(x => x.SourceTemplateTreeId == null);
        foreach (var productOptionalModelCreateDto in input.ProductOptionalModels)
        {
            var optional = ObjectMapper.Map<ProductOptionalModelCreateDto, ProductTemplateOptionalModel>(productOptionalModelCreateDto);
            await _productTemplateTreeManager.AddProductOptionalModel(optional);
        }
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.OptionalModel.Delete")]
    public async Task RemoveProductOptionalModel(RemoveProductOptionalModelDto input)
    {
        await _productTemplateTreeManager.RemoveProductOptionalModel(input.TreeId, input.ModelId);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.SparePart.Create")]
    public async Task AddProductTemplateSparePartsAsync(ProductTemplateSparePartsCreateDto input)
    {
        // The spare parts go to the first node bound to DeviceModelId, unless
        // ProductTemplateTreeId names a node directly, in which case that node is used.
        ProductTemplateTree tree =
            await _productTemplateTreeRepository.FirstOrDefaultAsync(x => x.DeviceModelId == input.DeviceModelId);

        if (input.ProductTemplateTreeId != null)
        {
            tree = await _productTemplateTreeRepository.FindAsync(input.ProductTemplateTreeId.Value);
        }

        // The collection is loaded before anything is added, so the new parts are appended to the
        // parts already stored rather than to an empty collection.
        await _productTemplateTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
        
        foreach (var productTemplateSparePartCreateDto in input.ProductTemplateSpareParts)
        {
            var productTemplateSparePart =
                ObjectMapper.Map<ProductTemplateSparePartCreateDto, ProductTemplateSparePart>(
                    productTemplateSparePartCreateDto);
            // Each part records the device model as its EntityId and the chosen node as its owner,
            // whatever the mapped DTO carried.
            productTemplateSparePart.EntityId = input.DeviceModelId;
            productTemplateSparePart.ProductTemplateTreeId = tree.Id;
            tree.AddSparePart(productTemplateSparePart);
        }

        await _productTemplateTreeRepository.UpdateAsync(tree, true);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.SparePart.Delete")]
    public async Task RemoveProductTemplateSparePartAsync(Guid productTemplateTreeId, Guid productTemplateSparePartId)
    {
        var tree = await _productTemplateTreeRepository.GetAsync(productTemplateTreeId);
        // The part is removed from the node's collection, and saving the node persists the
        // removal.
        tree.SpareParts.RemoveAll(x => x.Id == productTemplateSparePartId);
        await _productTemplateTreeRepository.UpdateAsync(tree, true);
    }

    /// <summary>
    /// An update is done as a replace: the stored part with the same Id is removed, and a part
    /// newly mapped from the input is added in its place.
    /// </summary>
    [Authorize("ProductStructureManatement.ProductTemplateTree.SparePart.Edit")]
    public async Task UpdateProductTemplateSparePartAsync(ProductTemplateSparePartUpdateDto input)
    {
        var tree = await _productTemplateTreeRepository.FindAsync(input.ProductTemplateTreeId);
        await _productTemplateTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
        tree.SpareParts.RemoveAll(x => x.Id == input.Id);
        var productTemplateSparePart =
            ObjectMapper.Map<ProductTemplateSparePartUpdateDto, ProductTemplateSparePart>(input);
        productTemplateSparePart.EntityId = input.DeviceModelId;
        tree.AddSparePart(productTemplateSparePart);
        await _productTemplateTreeRepository.UpdateAsync(tree, true);
    }

    /// <summary>
    /// Returns spare parts for a device model's tree: by default the parts of its Level 1 node
    /// together with those of all its descendants, or the parts of a single node when
    /// ProductTemplateTreeId names a node below Level 1.
    /// </summary>
    public async Task<ListResultDto<ProductTemplateSparePartDto>> GetProductTemplateSparePartsAsync(
        GetProductTemplateSparePartsDto input)
    {
        List<ProductTemplateSparePart> spareParts = new List<ProductTemplateSparePart>();
        List<ProductTemplateSparePartDto> result = new List<ProductTemplateSparePartDto>();

        var firstTemplateTree = await _productTemplateTreeRepository.FindAsync(x =>
            x.DeviceModelId == input.DeviceModelId && x.Level == 1);
        // When the model has no Level 1 node, the result is an empty list and no error is raised.
        if (firstTemplateTree == null)
        {
            return new ListResultDto<ProductTemplateSparePartDto>(result);
        }

        await _productTemplateTreeRepository.EnsureCollectionLoadedAsync(firstTemplateTree, x => x.SpareParts);

        spareParts.AddRange(firstTemplateTree.SpareParts);

        var childTrees = await _productTemplateTreeRepository.GetChildrenAsync(firstTemplateTree.Id, true, true);
        foreach (var tree in childTrees)
        {
            await _productTemplateTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
            spareParts.AddRange(tree.SpareParts);
        }

        // When ProductTemplateTreeId is given and not found, the result is empty. A Level 1 node
        // keeps the whole collected list, and any other node replaces it with only that node's
        // parts.
        if (input.ProductTemplateTreeId != null)
        {
            var tree = await _productTemplateTreeRepository.FindAsync(input.ProductTemplateTreeId.Value);
            if (tree == null)
            {
                spareParts = new List<ProductTemplateSparePart>();
            }
            else
            {
                await _productTemplateTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
                if (tree.Level != 1)
                {
                    spareParts = tree.SpareParts.ToList();
                }
            }
        }

        foreach (var productTemplateSparePart in spareParts)
        {
            // Each part's owning node is loaded one by one so that its NodeName can be shown; this
            // means one lookup per part.
            var itemTree = await _productTemplateTreeRepository.FindAsync(productTemplateSparePart.ProductTemplateTreeId);
            var spare = ObjectMapper.Map<ProductTemplateSparePart, ProductTemplateSparePartDto>(productTemplateSparePart);
            spare.ProductTemplateTreeName = itemTree.NodeName;

            result.Add(spare);
        }

        return new ListResultDto<ProductTemplateSparePartDto>(result);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.CopyNode")]
    [HdAuditLog("模型结构树", "引用")]
    public async Task CopyByNodeAsync(Guid nodeId)
    {
        var failureModeAppService = LazyServiceProvider.LazyGetRequiredService<IFailureModeAppService>();
        var deviceModelAppService = LazyServiceProvider.LazyGetRequiredService<IDeviceModelAppService>();
        var sopAppService = LazyServiceProvider.LazyGetRequiredService<ISopAppService>();

        var sourceNode = await _productTemplateTreeRepository.GetAsync(nodeId);
        if (sourceNode.Level == 1)
        {
            throw new UserFriendlyException("根节点无法复制或引用，请使用模型的派生或复制功能！");
        }

        // The top-level node is the one whose Code equals the first segment of the source's Code;
        // that node must be bound to a device model, because its DeviceModelId is read without a
        // null check.
        var firstCode = sourceNode.Code.Split(".").First();
        var topLevelTreeNode = await _productTemplateTreeRepository.GetAsync(x => x.Code == firstCode);
        var deviceModel = await deviceModelAppService.GetAsync(topLevelTreeNode.DeviceModelId!.Value);

        // The model code is checked before any copy is created, so a model with an empty code
        // leaves the tree unchanged.
        if (deviceModel.DeviceModelCode.IsNullOrWhiteSpace())
        {
            throw new UserFriendlyException($"模型{deviceModel.Name}编码为空！");
        }

        var newNodes = await _productTemplateTreeManager.QuoteFromTemplateTreeAsync(sourceNode.Id);

        // The source subtree is loaded by Code prefix so that each new node can be matched to its
        // source through QuoteFromTemplateId.
        var sourceNodes = await _productTemplateTreeRepository.GetListAsync(x =>
            x.Code.StartsWith(sourceNode.Code));

        foreach (var newNode in newNodes)
        {
            var source = sourceNodes.FirstOrDefault(x => x.Id == newNode.QuoteFromTemplateId.Value);
            // The SOP and failure-mode services are given the source id and the copy id for each
            // node, along with 0 and, for failure modes, the model code.
            await sopAppService.QuoteByTemplateTreeAsync(source.Id, newNode.Id, 0);
            await failureModeAppService.QuoteByTemplateTreeAsync(source.Id, newNode.Id, 0, deviceModel.DeviceModelCode);
        }
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.CopyNode")]
    [HdAuditLog("模型结构树", "取消引用")]
    public async Task CancelQuoteAsync(Guid nodeId)
    {
        var failureModeAppService = LazyServiceProvider.LazyGetRequiredService<IFailureModeAppService>();
        var sopAppService = LazyServiceProvider.LazyGetRequiredService<ISopAppService>();

        var sourceNode = await _productTemplateTreeRepository.GetAsync(nodeId);

        var nodes = await _productTemplateTreeRepository.GetListAsync(x =>
            x.Code.StartsWith(sourceNode.Code));

        foreach (var node in nodes)
        {
            node.SetQuoteFromTemplateId(null, null);
            // The helper turns the node id into the entity id and type name that the SOP and
            // failure-mode services use to find their quoted records.
            var entityType = _entityTypeHelper.GetEntityTypeDto(EntityType.ProductTemplateTree, node.Id);

            await sopAppService.CancelQuoteAsync(entityType.EntityId, entityType.EntityTypeName);
            await failureModeAppService.CancelQuoteAsync(entityType.EntityId, entityType.EntityTypeName);
        }

        // The nodes are saved in a single batch after the loop, once the dependent quotes have
        // been cancelled.
        await _productTemplateTreeRepository.UpdateManyAsync(nodes, true);
    }

    [Authorize("ProductStructureManatement.ProductTemplateTree.Edit")]
    public async Task<List<ProductTemplateTreeDto>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId)
    {
        // The manager performs the sync and returns the nodes it affected; they are mapped to DTOs
        // for the caller.
        var result = await _productTemplateTreeManager.SyncFromTemplateAsync(topTreeId, sourceTopTreeId);
        return ObjectMapper.Map<List<ProductTemplateTree>, List<ProductTemplateTreeDto>>(result);
    }
}
