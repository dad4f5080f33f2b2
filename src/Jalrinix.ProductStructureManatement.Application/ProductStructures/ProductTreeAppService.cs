/*
 * Serves product structure trees: the CRUD base handles basic create, read, update and delete, and
 * the methods here add tree queries and node operations. Queries find a product by its DataType
 * and DataId, load the product's root node with its children, and can walk the mapped result to
 * attach the trees of linked device models or bound devices as ChildObjectTree. Write operations
 * change nodes through the tree repository. They bind and unbind devices, link top-level trees
 * under a parent, enable up the parent chain, disable down the code prefix, reorder same-level
 * nodes by SortNum, and manage optional models and spare parts. Services from other modules are
 * resolved lazily through LazyServiceProvider, and only on the paths that need them.
 */
using Jalrinix.Abp.Trees;
using Jalrinix.ProductStructureManatement.Localization;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.ProductStructureManatement.ProductStructures
{
    /// <summary>
    /// Every endpoint requires an authenticated user. Create, update and delete also require the
    /// policy names below, and several methods add their own Edit or sub-feature policy on top.
    /// </summary>
    [Authorize]
    public class ProductTreeAppService :
        CrudAppService<ProductTree, ProductTreeDto, Guid, GetProductTreeRequestDto, ProductTreeCreateDto, ProductTreeUpdateDto>,
        ITreeAppService<ProductTreeDto>,
        IProductTreeAppService
    {
        private readonly IProductRepository _productRepository;
        /// <summary>
        /// This is the same repository handed to the base class, kept with its tree-specific type
        /// so that calls such as GetChildrenAsync, GetTreeAsync and DeleteProductSparePartAsync are
        /// available.
        /// </summary>
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IProductTreeManager _productTreeManager;
        private readonly IProductManager _productManager;

        /// <summary>
        /// The CRUD base checks these names before create, delete and update. Get and list policies
        /// are not overridden here.
        /// </summary>
        protected override string CreatePolicyName => "ProductStructureManatement.ProductTree.Create";
        protected override string DeletePolicyName => "ProductStructureManatement.ProductTree.Delete";
        protected override string UpdatePolicyName => "ProductStructureManatement.ProductTree.Edit";

        public ProductTreeAppService(
            IProductManager productManager,
            IProductRepository productRepository,
            IProductTreeManager productTreeManager,
            IProductTreeRepository repository) : base(repository)
        {
            // L[...] lookups resolve against this localization resource, and ObjectMapper uses the
            // application module's mapping context.
            this.LocalizationResource = typeof(ProductStructureManatementResource);
            this.ObjectMapperContext = typeof(ProductStructureManatementApplicationModule);
            _productManager = productManager;
            _productRepository = productRepository;
            _productTreeManager = productTreeManager;
            _productTreeRepository = repository;
        }


        /// <summary>
        /// Builds the entity with the base mapper, then applies FromTemplateId and ProductId
        /// through the entity's setters.
        /// </summary>
        protected override ProductTree MapToEntity(ProductTreeCreateDto createInput)
        {
            // The nested checks reject the input only when ProductId and ParentId are both null.
            // Either one alone is enough.
            if (createInput.ProductId == null)
            {
                if (createInput.ParentId == null)
                    throw new UserFriendlyException("必须指定【ParentId】或者【ProductId】至少一个");
            }

            // The optional values below are applied only when supplied. A null FromTemplateId or
            // ProductId leaves the entity as the base mapping built it.
            var productTree = base.MapToEntity(createInput);
            if (createInput.FromTemplateId != null)
                productTree.SetFromTemplateId(createInput.FromTemplateId.Value);
            if (createInput.ProductId != null)
                productTree.SetProductId(createInput.ProductId.Value);
            return productTree;
        }

        /// <summary>
        /// Only a node with no children can be deleted. Any child returned for the node blocks the
        /// delete with a user-facing error before the base delete runs.
        /// </summary>
        public override async Task DeleteAsync(Guid id)
        {
            var children = await _productTreeRepository.GetChildrenAsync(id, true);
            if (children.Any())
            {
                throw new UserFriendlyException("请先删除子节点");
            }
            await base.DeleteAsync(id);
        }

        /// <summary>
        /// 获取产品结构树接口
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ProductTreeDto> GetTreeAsync(GetTreeDto input)
        {
            // The product is matched on its type plus the external DataId. Its TreeId points at
            // the root node of its tree.
            var product = await _productRepository.FindAsync(x => x.DataType == input.ProductType && x.DataId == input.DataId);
            if (product == null)
            {
                // With no product yet, only Device types get a tree created on demand. The device
                // is read from the equipment service, and its name and code seed a new product and
                // tree. Other types return null.
                if (input.ProductType == ProductType.Device)
                {
                    //自动创建树
                    try
                    {
                        // The device service is resolved lazily, so it is only requested on this
                        // auto-create path.
                        var device = await LazyServiceProvider.LazyGetRequiredService<Jalrinix.EquipmentManagement.Devices.IDeviceAppService>().GetAsync(input.DataId);
                        var productWithTree = await _productManager.CreateTreeAsync(device.Name, input.ProductType, input.DataId, device.Code);
                        // The freshly created tree is returned as it is, so linked model trees are
                        // not expanded on this first call.
                        return MapToGetOutputDto(productWithTree.Tree);
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, including a device that cannot be read, is logged and
                        // rethrown as a user-facing error carrying the DataId and the original
                        // message.
                        Logger.LogException(ex);
                        throw new UserFriendlyException($"请检查设备：{input.DataId}是否存在!{ex.Message}");
                    }
                }
                else
                    return null;
            }
            // When IsEnabled is false, the repository gets null rather than false for that
            // argument. BusinessType is passed through unchanged.
            var currentTree = await _productTreeRepository.GetTreeAsync(product.TreeId, input.IsEnabled ? true : null, input.BusinessType);

            // Sorting happens on the entity before mapping, so the DTO children come out in sorted
            // order. The null-conditional skips sorting when no tree is found.
            currentTree?.Sort();
            var result = MapToGetOutputDto(currentTree);
            // Linked model trees are expanded only when asked for. The seed list holds the requested
            // DataId, so a model that links back to itself at the root is not expanded again.
            if (input.ContaineExtraChildTree)
                await GetBindModelTreeAsync(input.ProductType, result, input.ContaineExtraChildTree, input.IsEnabled, input.BusinessType, new List<Guid> { input.DataId });

            return result;
        }

        /// <summary>
        /// Walks a mapped tree depth-first. For each child that names a device model different from
        /// its parent's, it fetches that model's tree through GetTreeAsync and hangs it on the
        /// child as ChildObjectTree. deviceModelIds is the path of models already expanded, and
        /// every caller here passes a list. containeExtraChildTree is only handed on to deeper
        /// calls.
        /// </summary>
        private async Task GetBindModelTreeAsync(ProductType productType, ProductTreeDto currentTreeDto, bool containeExtraChildTree = true, bool isEnabled = false, string businessType = null, List<Guid> deviceModelIds = null)
        {
            // A null tree ends the walk. GetTreeAsync returns null for a model with no product
            // when the type is not Device.
            if (currentTreeDto != null && !currentTreeDto.Children.IsNullOrEmpty())
            {
                foreach (var childNode in currentTreeDto.Children)
                {
                    // Descend into a linked model's tree only when the child's DeviceModelId
                    // differs from this node's and is not already in deviceModelIds, the models on
                    // the path from the requested tree down to this node.
                    if (childNode.DeviceModelId != null && childNode.DeviceModelId != currentTreeDto.DeviceModelId && !deviceModelIds.Contains(childNode.DeviceModelId.Value))
                    {
                        // The nested model tree is fetched without expanding its own links; the walk
                        // below expands them. A device model that is missing is auto-created only
                        // when productType is Device.
                        var childObjectTree = await GetTreeAsync(new GetTreeDto
                        {
                            ProductType = productType,
                            DataId = childNode.DeviceModelId.Value,
                            ContaineExtraChildTree = false,
                            IsEnabled = isEnabled,
                            BusinessType = businessType
                        });

                        childNode.ChildObjectTree = childObjectTree;
                        // After the nested tree is attached as ChildObjectTree, it is walked with
                        // the same settings and this model added to the path, so that model links
                        // inside it are expanded too and a model linking back to one above it ends.
                        await GetBindModelTreeAsync(productType, childObjectTree, containeExtraChildTree, isEnabled, businessType, new List<Guid>(deviceModelIds) { childNode.DeviceModelId.Value });
                    }
                    // Ordinary children are walked with the same path list, because staying inside
                    // one tree crosses no model link. Example: a request for model A seeds [A]. A
                    // child linked to model B gets B's tree walked with [A, B], so a child there
                    // linking back to A is not expanded. Plain children of A's tree keep [A].
                    if (!childNode.Children.IsNullOrEmpty())
                    {
                        await GetBindModelTreeAsync(productType, childNode, containeExtraChildTree, isEnabled, businessType, deviceModelIds);
                    }
                }
            }
        }

        /// <summary>
        /// 根据类型获取产品树
        /// </summary>
        /// <param name="productType"></param>
        /// <param name="dataId"></param>
        /// <returns></returns>
        [UnitOfWork()]
        public async Task<ProductTreeDto> GetTreeByProductTypeAsync(ProductType productType, Guid dataId, bool containeExtraChildTree, bool isEnabled = false)
        {
            // Does the same lookup and Device auto-create as GetTreeAsync, with three differences.
            // The root is read with details and its whole subtree loaded. Disabled nodes are
            // pruned after mapping instead of filtered in the query. Expansion follows bound
            // DeviceId values instead of device models.
            var product = await _productRepository.FindAsync(x => x.DataType == productType && x.DataId == dataId);
            if (product == null)
            {
                if (productType == ProductType.Device)
                {
                    //自动创建树
                    try
                    {
                        var device = await LazyServiceProvider.LazyGetRequiredService<Jalrinix.EquipmentManagement.Devices.IDeviceAppService>().GetAsync(dataId);
                        var productWithTree = await _productManager.CreateTreeAsync(device.Name, productType, dataId, device.Code);
                        // A newly created tree is returned as it is: it is neither pruned nor
                        // expanded.
                        return MapToGetOutputDto(productWithTree.Tree);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        // Failures are logged and surfaced in the same way as in GetTreeAsync,
                        // naming the dataId.
                        throw new UserFriendlyException($"请检查设备：{dataId}是否存在!{ex.Message}");
                    }
                }
                else
                    return null;
            }
            // includeDetails asks the repository to load the root's related data along with it.
            var node = await _productTreeRepository.FindAsync(x => x.Id == product.TreeId, includeDetails: true);
            if (node != null)
            {
                // The returned list is not kept. Sort and the mapping below read the children
                // through node itself, within this method's unit of work.
                await _productTreeRepository.GetChildrenAsync(node.Id, true, true);
                node.Sort();
            }
            var result = MapToGetOutputDto(node);
            // When isEnabled is false, disabled nodes and everything under them are pruned from
            // the DTO. When it is true, nothing is removed.
            if (!isEnabled)
                RemoveDisableNodes(result);
            // The requested dataId seeds the visited list, so a child bound back to the root's own
            // device is not expanded.
            var deviceIds = new List<Guid> { dataId };
            if (containeExtraChildTree)
            {
                await GetChildDeviceTree(productType, result, deviceIds, containeExtraChildTree, isEnabled);
            }

            return result;
        }

        /// <summary>
        /// At each level, removes the disabled children first and then recurses only into the
        /// children that remain. A disabled node's whole subtree therefore goes with it, even where
        /// its descendants are enabled. The node passed in is never checked itself.
        /// </summary>
        private void RemoveDisableNodes(ProductTreeDto tree)
        {
            if (!tree.Children.IsNullOrEmpty())
            {
                // Disabled children are collected first and removed after the loop, because
                // changing Children while enumerating it would throw.
                var disabledNodes = new List<ProductTreeDto>();
                foreach (var item in tree.Children)
                {
                    if (!item.IsEnabled)
                        disabledNodes.Add(item);
                }

                tree.Children.RemoveAll(disabledNodes);
                foreach (var item in tree.Children)
                {
                    RemoveDisableNodes(item);
                }
            }

        }

        /// <summary>
        /// Unlike GetBindModelTreeAsync, deviceIds is one list that grows across the whole walk.
        /// Each device's tree is attached at most once, at the first child in depth-first order
        /// that references it. Example: the root device D seeds [D], and two children are both
        /// bound to E. The first child gets E's tree; the second gets no ChildObjectTree.
        /// </summary>
        private async Task GetChildDeviceTree(ProductType productType, ProductTreeDto currentTreeDto, List<Guid> deviceIds, bool containeExtraChildTree = true, bool isEnabled = false)
        {
            if (currentTreeDto != null && !currentTreeDto.Children.IsNullOrEmpty())
            {
                foreach (var childNode in currentTreeDto.Children)
                {
                    if (childNode.DeviceId != null && childNode.DeviceId != currentTreeDto.DeviceId && !deviceIds.Contains(childNode.DeviceId.Value))
                    {
                        // The id is added before fetching, so the expansion of the nested tree
                        // already treats this device as visited.
                        deviceIds.Add(childNode.DeviceId.Value);
                        // The nested call fetches the device's tree without expanding it, since it
                        // would start its own deviceIds list; the walk below expands it with this one.
                        var childObjectTree = await GetTreeByProductTypeAsync(productType, childNode.DeviceId.Value, false, isEnabled);
                        childNode.ChildObjectTree = childObjectTree;
                        // A tree for a device with no product and a ProductType other than Device
                        // comes back null. It stays as ChildObjectTree, and the walk below skips it.
                        await GetChildDeviceTree(productType, childObjectTree, deviceIds, containeExtraChildTree, isEnabled);
                    }
                    // Plain children are walked with the same shared list, so a device met
                    // anywhere in the tree counts as visited everywhere after that.
                    if (!childNode.Children.IsNullOrEmpty())
                    {
                        await GetChildDeviceTree(productType, childNode, deviceIds, containeExtraChildTree, isEnabled);
                    }
                }
            }
        }


        /// <summary>
        /// 根据父节点获取下级树
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<ProductTreeDto>> GetTreesByParentNodeAsync(GetTreesByParentNodeRequestDto input)
        {
            // Returns a flat list: the parent node first, then whatever GetChildrenAsync returns
            // with input.Recursive as its recursion argument. No nesting is built here.
            List<ProductTree> resultList = new List<ProductTree>();
            ProductTree node = await _productTreeRepository.FindAsync(input.ParentNodeId);
            if (node == null)
            {
                // A missing parent is reported through the localized TreeNodeNotFound text.
                throw new UserFriendlyException(L["TreeNodeNotFound"]);
            }
            resultList.Add(node);
            List<ProductTree> trees = await _productTreeRepository.GetChildrenAsync(input.ParentNodeId, true, input.Recursive);
            resultList.AddRange(trees);
            return new ListResultDto<ProductTreeDto>(resultList.Select(x => MapToGetOutputDto(x)).ToList());
        }

        /// <summary>
        /// 获取节点及子节点
        /// </summary>
        /// <param name="parentNodeId"></param>
        /// <returns></returns>
        public async Task<ProductTreeDto> GetWithChildrenAsync(Guid parentNodeId)
        {
            // Loads the node and then its descendants, and maps only the node. The returned
            // children come through the node's own Children collection rather than from the
            // discarded list.
            var node = await _productTreeRepository.FindAsync(parentNodeId);
            await _productTreeRepository.GetChildrenAsync(parentNodeId, true, true);
            return MapToGetOutputDto(node);
        }

        /// <summary>
        /// 树绑定设备
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task LinkDeviceAsync(TreeLinkDeviceDto input)
        {
            // Adds one new child under the tree node for each input device, in input order, and
            // saves them all in one call. Each node is built from the parent's NodeLevel,
            // SystemType, PositionNumber, Function, Profession, RMS and FailureRate, the device's
            // Name, Id and Code, the parent Id, the 1-based index i + 1 and the current tenant.
            var tree = await _productTreeRepository.FindAsync(input.TreeId);
            List<ProductTree> newNodes = new List<ProductTree>();
            for (int i = 0; i < input.Devices.Count; i++)
            {
                var device = input.Devices[i];
                ProductTree node = new ProductTree(
                                       GuidGenerator.Create(),
                                       device.Name,
                                       tree.NodeLevel,
                                       tree.SystemType,
                                       device.Name,
                                       device.Id,
                                       device.Code,
                                       device.Name,
                                       tree.PositionNumber,
                                       tree.Id,
                                       i + 1,
                                       tree.Function,
                                       tree.Profession,
                                       tree.RMS,
                                       tree.FailureRate,
                                       CurrentTenant.Id
                                   );
                newNodes.Add(node);
            }


            // Existing children are left as they are. Nothing here checks for a node already bound
            // to the same device.
            await _productTreeRepository.InsertManyAsync(newNodes);
        }

        /// <summary>
        /// 树解绑设备
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task UnLinkDeviceAsync(TreeLinkDeviceDto input)
        {
            // Deletes each child returned for TreeId whose DeviceId is among the input device ids.
            // Children without a device, or with another device, stay. Only each input device's Id
            // is compared.
            var childNodes = await _productTreeRepository.GetChildrenAsync(input.TreeId);
            foreach (var childNode in childNodes)
            {
                // The id sequence is rebuilt for every child, and Contains scans it linearly.
                if (childNode.DeviceId != null && input.Devices.Select(x => x.Id).Contains(childNode.DeviceId.Value))
                {
                    await _productTreeRepository.DeleteAsync(childNode);
                }
            }
        }


        /// <summary>
        /// 连接节点
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task LinkToAsync(LinkTreeToParentRequestDto input)
        {
            // Both nodes must exist, and the child must be a top-level node with no ParentId. The
            // parent entity's LinkChild records the link, and only the parent is saved.
            var parentNode = await _productTreeRepository.FindAsync(input.ParentNodeId);
            if (parentNode == null)
            {
                throw new UserFriendlyException(L["TreeNodeNotFound"]);
            }

            var childNode = await _productTreeRepository.FindAsync(input.ChildNodeId);
            if (childNode == null)
            {
                throw new UserFriendlyException(L["TreeNodeNotFound"]);
            }

            // A node that already has a parent cannot be linked, so linking never moves a node out
            // of its own tree.
            if (childNode.ParentId != null)
                throw new UserFriendlyException("子节点必须是顶级节点");

            parentNode.LinkChild(input.ChildNodeId);
            await _productTreeRepository.UpdateAsync(parentNode);
        }

        /// <summary>
        /// 解除链接
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task UnLinkToAsync(UnLinkTreeToParentRequestDto input)
        {
            // Only the parent's existence is checked. The child id goes to UnLinkChild as given,
            // and then the parent is saved.
            var parentNode = await _productTreeRepository.FindAsync(input.ParentNodeId);
            if (parentNode == null)
            {
                throw new UserFriendlyException(L["TreeNodeNotFound"]);
            }

            parentNode.UnLinkChild(input.ChildNodeId);
            await _productTreeRepository.UpdateAsync(parentNode);
        }

        /// <summary>
        /// 启用
        /// </summary>
        /// <param name="treeId"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task EnableAsync(Guid treeId)
        {
            // Enabling walks upward: the node and each disabled ancestor are enabled, stopping at
            // the first enabled node or at the root. Descendants are not touched, so a subtree
            // disabled by DisableAsync stays disabled below this node. Example: R is an enabled
            // root, A is disabled under R, and B is disabled under A. Enabling B collects [B, A]
            // and stops at R.
            var treeNode = await _productTreeRepository.FindAsync(treeId);
            if (treeNode == null)
            {
                throw new UserFriendlyException("树节点不存在！");
            }
            List<ProductTree> treeNodes = new List<ProductTree>();

            await GetDisabledParentsAsync(treeNode, treeNodes);
            foreach (var node in treeNodes)
            {
                node.SetIsEnabled(true);
            }
            // All collected nodes are saved in one UpdateManyAsync. An already enabled node, or a
            // root, yields an empty batch.
            await _productTreeRepository.UpdateManyAsync(treeNodes);
        }


        /// <summary>
        /// 禁用
        /// </summary>
        /// <param name="treeId"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task DisableAsync(Guid treeId)
        {
            var treeNode = await _productTreeRepository.FindAsync(treeId);
            if (treeNode == null)
            {
                throw new UserFriendlyException("树节点不存在！");
            }

            // Roots cannot be disabled, so the base of every tree always stays enabled through
            // this method.
            if (treeNode.ParentId == null)
                throw new UserFriendlyException("根节点无法禁用！");

            // Nodes are selected by Code prefix: every node whose Code starts with this node's
            // Code, which includes the node itself. All of them are disabled and saved in one
            // batch.
            var treeNodes = await _productTreeRepository.GetListAsync(x => x.Code.StartsWith(treeNode.Code));
            foreach (var node in treeNodes)
            {
                node.SetIsEnabled(false);
            }
            await _productTreeRepository.UpdateManyAsync(treeNodes);
        }

        /// <summary>
        /// Recursion stops at a root or at an enabled node. A root is therefore never added, even
        /// when it is disabled.
        /// </summary>
        private async Task GetDisabledParentsAsync(ProductTree treeNode, List<ProductTree> treeNodes)
        {
            if (treeNode.ParentId == null || treeNode.IsEnabled)
                return;
            treeNodes.Add(treeNode);
            var parentNode = await _productTreeRepository.FindAsync(treeNode.ParentId.Value);
            await GetDisabledParentsAsync(parentNode, treeNodes);
        }

        /// <summary>
        /// 绑定设备
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task BindDeviceAsync(TreeLinkDeviceDto input)
        {
            // Sets the one device bound to this node, unlike LinkDeviceAsync, which creates child
            // nodes. A missing node returns without doing anything.
            var tree = await _productTreeRepository.FindAsync(input.TreeId);
            if (tree == null)
                return;

            // An empty device list clears the node's device id, code and name.
            if (!input.Devices.Any())
            {
                tree.SetDevice(null, null, null);
                await _productTreeRepository.UpdateAsync(tree);
                return;
            }

            // Only the first device in the input is used, and any others are ignored.
            var deviceId = input.Devices.First().Id;
            var deviceCode = input.Devices.First().Code;
            var deviceName = input.Devices.First().Name;

            // Finds every non-root node already bound to this device. Level 1 nodes are excluded,
            // so a device's own root binding does not count as a conflict.
            var treesWithDevice = await _productTreeRepository.GetListAsync(x => x.Level != 1 && x.DeviceId != null && x.DeviceId.Value == deviceId);
            // && binds tighter than ||, so this rejects when other nodes hold the device but this
            // one does not, or when two or more nodes hold it. Example: the device is bound on
            // node X and on this node. The count is 2, so the call is rejected and the error names
            // X.
            if (!treesWithDevice.IsNullOrEmpty() && !treesWithDevice.Contains(tree) || treesWithDevice.Count > 1)
            {
                // The error names the holding node and the device of its tree's root. The root is
                // found by using the first segment of the node's dot-separated Code as the root's
                // Code.
                var boundNode = treesWithDevice.First(x => x.Id != tree.Id);
                var firstTreeCode = boundNode.Code.Split(".")[0];
                var productTree = await _productTreeRepository.GetAsync(x => x.Code == firstTreeCode);

                throw new UserFriendlyException($"设备已经被设备({productTree.DeviceName})的节点({boundNode.NodeName})绑定");
            }
            // A node tied to a device model accepts only devices whose FromModelInstanceId equals
            // that model.
            if (tree.DeviceModelId != null)
            {
                var nodeDevice = await LazyServiceProvider.LazyGetRequiredService<Jalrinix.EquipmentManagement.Devices.IDeviceAppService>().GetAsync(deviceId);
                if (nodeDevice.FromModelInstanceId != tree.DeviceModelId)
                    throw new UserFriendlyException("只能绑定模型" + tree.DeviceModelName + "下的设备");
            }
            tree.SetDevice(deviceId, deviceCode, deviceName);
            await _productTreeRepository.UpdateAsync(tree);
        }

        /// <summary>
        /// 添加配套模型
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.OptionalModel.Create")]
        public async Task AddProductOptionalModel(ProductOptionalModelCreateDto input)
        {
            // Maps the input to an entity and leaves the adding to the tree manager.
            var optionalModel = ObjectMapper.Map<ProductOptionalModelCreateDto, ProductOptionalModel>(input);
            await _productTreeManager.AddProductOptionalModel(optionalModel);
        }

        /// <summary>
        /// 添加配套模型
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.OptionalModel.Edit")]
        public async Task AddProductOptionalModels(ProductOptionalModelsCreateDto input)
        {
            // The tree is read from the first item's TreeId, and all items are handled against
            // that tree. This method uses the OptionalModel.Edit policy, while the single add uses
            // Create.
            var tree = await _productTreeRepository.GetAsync(input.ProductOptionalModels[0].TreeId);
            if (tree == null)
            {
                throw new UserFriendlyException("Tree不存在！");
            }
            // The loaded tree's OptionalModels collection is cleared, and then each input item is
            // mapped and passed to the manager one at a time.
            tree.OptionalModels.Clear();
            foreach (var item in input.ProductOptionalModels)
            {
                var optionalModel = ObjectMapper.Map<ProductOptionalModelCreateDto, ProductOptionalModel>(item);
                await _productTreeManager.AddProductOptionalModel(optionalModel);
            }
        }

        /// <summary>
        /// 移除配套模型
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.OptionalModel.Delete")]
        public async Task RemoveProductOptionalModel(RemoveProductOptionalModelDto input)
        {
            // The node id and model id go straight to the tree manager.
            await _productTreeManager.RemoveProductOptionalModel(input.TreeId, input.ModelId);
        }


        /// <summary>
        /// 添加使用产品
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.SparePart.Create")]
        public async Task AddProductSparePartsAsync(ProductSparePartsCreateDto input)
        {
            // The target node is the first node bound to DeviceId, unless ProductTreeId is given,
            // which takes precedence.
            var tree = await _productTreeRepository.FirstOrDefaultAsync(x => x.DeviceId == input.DeviceId);
            if (input.ProductTreeId != null)
                tree = await _productTreeRepository.FindAsync(input.ProductTreeId.Value);
            // SpareParts is loaded explicitly before it is edited below.
            await _productTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);

            // Entries whose SparePartId is not in the input are dropped. Then a new
            // ProductSparePart is built for each product the spare-part service returns for the
            // ids, from that product's name, code, specification, unit, factory, supplier and
            // category, and passed to AddSparePart.
            tree.SpareParts.RemoveAll(x => !input.SparePartIds.Contains(x.SparePartId));
            var parts = await LazyServiceProvider.LazyGetRequiredService<Jalrinix.SparePart.Products.IProductAppService>().GetListProductsByIdsAsync(new Jalrinix.SparePart.Products.GetListProductByIdsDto
            {
                ProductIds = input.SparePartIds
            });
            var spareParts = parts.Items;
            foreach (var item in spareParts)
            {
                var sparePart = new ProductSparePart(GuidGenerator.Create(), input.DeviceId, tree.Id, item.Id, item.ProductName,
                   item.ProductCode, item.SpecificationName, item.Unit, item.FactoryName, item.SupplierName, item.CategoryName, null);
                tree.AddSparePart(sparePart);
            }


            // The node is saved once after all removals and additions.
            await _productTreeRepository.UpdateAsync(tree);
        }

        /// <summary>
        /// 移除使用产品
        /// </summary>
        /// <param name="productSparePartId"></param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.SparePart.Delete")]
        public async Task RemoveProductSparePartAsync(Guid productSparePartId)
        {
            // Deletion goes by the spare-part entry's own id, not by node or product id.
            await _productTreeRepository.DeleteProductSparePartAsync(productSparePartId);
        }

        /// <summary>
        /// 获取设备使用产品
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<ProductSparePartDto>> GetProductSparePartsAsync(GetProductSparePartsDto input)
        {
            var inventoryService = LazyServiceProvider.LazyGetRequiredService<Jalrinix.SparePart.Store.IInventoryAppService>();
            var productSparePartList = new List<ProductSparePartDto>();
            var spareParts = new List<ProductSparePart>();
            // Starts from the device's root node, the Level 1 node bound to DeviceId. With no such
            // root, the result is an empty list.
            var firstTree = await _productTreeRepository.FindAsync(x => x.DeviceId == input.DeviceId && x.Level == 1);
            if (firstTree == null)
                return new ListResultDto<ProductSparePartDto>(productSparePartList);
            await _productTreeRepository.EnsureCollectionLoadedAsync(firstTree, x => x.SpareParts);
            spareParts.AddRange(firstTree.SpareParts);

            // The parts of the root and of every node the recursive GetChildrenAsync returns are
            // gathered, each collection loaded explicitly first.
            var children = await _productTreeRepository.GetChildrenAsync(firstTree.Id, true, true);
            foreach (var tree in children)
            {
                await _productTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
                spareParts.AddRange(tree.SpareParts);
            }

            // ProductTreeId narrows the result. An unknown id gives an empty list, a non-root node
            // gives only its own parts, and a Level 1 node keeps the whole-tree list.
            if (input.ProductTreeId != null)
            {
                var tree = await _productTreeRepository.FindAsync(input.ProductTreeId.Value);
                if (tree == null)
                    spareParts = new List<ProductSparePart>();
                else
                {
                    await _productTreeRepository.EnsureCollectionLoadedAsync(tree, x => x.SpareParts);
                    if (tree.Level != 1)
                        spareParts = tree.SpareParts.ToList();
                }
            }



            // Each entry is filled from a live inventory lookup plus its node's name, costing one
            // service call and one repository read per part. Name, code and the other descriptive
            // fields come from inventory, not from the stored entry, and Num is the inventory's
            // CurrentNum.
            foreach (var item in spareParts)
            {
                var inventory =await inventoryService.GetProductWithSkuAsync(item.SparePartId);
                var treeNode = await _productTreeRepository.FindAsync(item.ProductTreeId);
                productSparePartList.Add(new ProductSparePartDto
                {
                    Id=item.Id,
                    ProductTreeId = item.ProductTreeId,
                    ProductTreeName = treeNode.NodeName,
                    SparePartId = item.SparePartId,
                    Name = inventory.ProductName,
                    Code = inventory.ProductCode,
                    Specification = inventory.SpecificationName,
                    Unit = inventory.Unit,
                    Factory = inventory.FactoryName,
                    Supplier = inventory.SupplierName,
                    Category = inventory.CategoryName,
                    Num = inventory.CurrentNum
                });

            }

            return new ListResultDto<ProductSparePartDto>(productSparePartList);
        }

        /// <summary>
        /// 根据设备Id获取所有可绑定备件数量
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task<ListResultDto<Jalrinix.SparePart.Products.ProductDto>> GetListBindableSparePartByDeviceIdAsync(Guid deviceId)
        {
            var sparePartService = LazyServiceProvider.LazyGetRequiredService<Jalrinix.SparePart.Products.IProductAppService>();
            var templateAppService = LazyServiceProvider.LazyGetRequiredService<IProductTemplateTreeAppService>();
            var device = await LazyServiceProvider.LazyGetRequiredService<Jalrinix.EquipmentManagement.Devices.IDeviceAppService>().GetAsync(deviceId);

            List<Jalrinix.SparePart.Products.ProductDto> productList = new List<Jalrinix.SparePart.Products.ProductDto>();
            // Bindable parts come from the template spare parts of the model the device was
            // created from. A device with no FromModelInstanceId yields an empty list.
            if (device.FromModelInstanceId != null)
            {
                var sparePartsResult = await templateAppService.GetProductTemplateSparePartsAsync(new GetProductTemplateSparePartsDto { DeviceModelId = device.FromModelInstanceId.Value });
                foreach (var item in sparePartsResult.Items)
                {
                    // Each template part is matched to spare-part products by searching on all its
                    // descriptive fields. Every match is appended, so one template part can add
                    // several products, and the same product can appear more than once.
                    var productResult = await sparePartService.GetListProductsAsync(new Jalrinix.SparePart.Products.GetListProductDto
                    {
                        Name = item.Name,
                        Code = item.Code,
                        Specification = item.Specification,
                        Unit = item.Unit,
                        Factory = item.Factory,
                        Supplier = item.Supplier,
                        Category = item.Category
                    });
                    productList.AddRange(productResult.Items);

                }
            }
            return new ListResultDto<Jalrinix.SparePart.Products.ProductDto>(productList);
        }

        /// <summary>
        /// 根据树节点Id获取所有可绑定备件数量
        /// </summary>
        /// <param name="productTreeId"></param>
        /// <returns></returns>
        public async Task<ListResultDto<Jalrinix.SparePart.Products.ProductDto>> GetListBindableSparePartAsync(Guid productTreeId)
        {
            var sparePartService = LazyServiceProvider.LazyGetRequiredService<Jalrinix.SparePart.Products.IProductAppService>();
            var templateRepository = LazyServiceProvider.LazyGetRequiredService<IProductTemplateTreeRepository>();
            // The node must exist, since GetAsync is used here rather than FindAsync.
            var productTree = await _productTreeRepository.GetAsync(productTreeId);

            List<Jalrinix.SparePart.Products.ProductDto> productList = new List<Jalrinix.SparePart.Products.ProductDto>();

            // Uses the same search, driven by the template the node was created from. A node with
            // no FromTemplateId yields an empty list.
            if (productTree.FromTemplateId != null)
            {
                var templateTree = await templateRepository.GetAsync(productTree.FromTemplateId.Value);
                // The template's SpareParts is loaded explicitly before it is read.
                await templateRepository.EnsureCollectionLoadedAsync(templateTree, x => x.SpareParts);

                var templateSpareParts = templateTree.SpareParts.ToList();
                foreach (var item in templateSpareParts)
                {
                    var productResult = await sparePartService.GetListProductsAsync(new Jalrinix.SparePart.Products.GetListProductDto
                    {
                        Name = item.Name,
                        Code = item.Code,
                        Specification = item.Specification,
                        Unit = item.Unit,
                        Factory = item.Factory,
                        Supplier = item.Supplier,
                        Category = item.Category
                    });
                    productList.AddRange(productResult.Items);

                }

            }
            return new ListResultDto<Jalrinix.SparePart.Products.ProductDto>(productList);
        }

        #region 获取设备所有树节点上所有绑定的设备

        /// <summary>
        /// 获取设备所有树节点上所有绑定的设备
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task<List<Guid>> GetDeviceIdsAsync(Guid deviceId)
        {
            // Returns the device itself first, then the devices bound to non-root nodes in its
            // tree, followed into those devices' own trees. Each id appears once.
            List<Guid> result = new List<Guid>();
            var firstTree = await _productTreeRepository.FindAsync(x => x.DeviceId == deviceId && x.Level == 1);
            // A tree's nodes are those whose Code starts with the root's Code. Level 1 nodes are
            // excluded, and only nodes with a DeviceId contribute.
            var deviceIds = (await _productTreeRepository.GetListAsync(x => x.Code.StartsWith(firstTree.Code) && x.Level != 1)).
                Where(x => x.DeviceId != null).Select(x => x.DeviceId.Value).ToList();
            result.Add(firstTree.DeviceId.Value);
            // Example: D's tree binds E and F, and E's tree binds D and G, where G has no tree of
            // its own. D is already in the result and is skipped, so the result is [D, E, G, F].
            await GetChildrenDeviceIdsAsync(deviceIds, result);
            return result;
        }

        /// <summary>
        /// Walks the device ids bound in one tree depth-first, appending each new id to the shared
        /// result list and following its tree before moving on to the next id.
        /// </summary>
        private async Task GetChildrenDeviceIdsAsync(List<Guid> currentTreeDeviceIds, List<Guid> deviceIds)
        {
            if (currentTreeDeviceIds.IsNullOrEmpty())
                return;
            foreach (var item in currentTreeDeviceIds)
            {
                // A device already listed is skipped, so two trees that bind each other end. A bound
                // device is listed even when it has no Level 1 tree of its own yet; then nothing
                // below it is followed.
                if (deviceIds.Contains(item))
                    continue;
                var firstTree = await _productTreeRepository.FindAsync(x => x.DeviceId == item && x.Level == 1);
                deviceIds.Add(item);
                if (firstTree == null)
                    continue;
                var ids = (await _productTreeRepository.GetListAsync(x => x.Code.StartsWith(firstTree.Code) && x.Level != 1))
.Where(x => x.DeviceId != null).Select(x => x.DeviceId.Value).ToList();
                await GetChildrenDeviceIdsAsync(ids, deviceIds);
            }
        }
        #endregion

        /// <summary>
        /// 重新排序
        /// </summary>
        /// <param name="sourceId">要移动的节点Id</param>
        /// <param name="targetId">目标节点Id</param>
        /// <param name="position">0:Inside,1:Before, 2:After</param>
        /// <returns></returns>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task<List<ProductTreeDto>> ReOrderAsync(Guid sourceId, Guid targetId, int position)
        {
            // Reorders all nodes in the same top-level tree at the same Level, found by the first
            // segment of the source's Code. This set can span several parents.
            var sourceTree = await _productTreeRepository.GetAsync(sourceId);
            var firstCode = sourceTree.Code.Split(".").First();
            var level = sourceTree.Level;

            var list = await _productTreeRepository.GetListAsync(x => x.Code.StartsWith(firstCode) && x.Level == level);
            // The set is ordered by its current SortNum before the source is taken out.
            list = list.OrderBy(x => x.SortNum).ToList();
            // sourceTree is re-read from the list, so the instance inserted and saved is the one
            // in the batch.
            sourceTree = list.FirstOrDefault(x => x.Id == sourceId);
            var targetTree = list.FirstOrDefault(x => x.Id == targetId);
            list.RemoveAll(x => x.Id == sourceId);

            // Before inserts at the target's index, and After inserts one past it. With Inside the
            // source is only removed, so it is left out of the renumbering and keeps its old
            // SortNum. Example: [A, B, C, D] with D moved Before B becomes [A, D, B, C].
            if (position != (int)DropPosition.Inside)
                list.Insert(list.IndexOf(targetTree) + (position == (int)DropPosition.After ? 1 : 0), sourceTree);



            // Every node in the list is renumbered from 0 in its new order, so gaps or duplicate
            // SortNum values go away.
            var sortNum = 0;
            foreach (var item in list)
            {
                item.SortNum = sortNum;
                sortNum++;
            }

            await _productTreeRepository.UpdateManyAsync(list);

            // Returns the renumbered list in its new order, mapped to DTOs.
            return ObjectMapper.Map<List<ProductTree>, List<ProductTreeDto>>(list);

        }

        /// <summary>
        /// Delegates to the tree manager and maps the nodes it returns to DTOs.
        /// </summary>
        [Authorize("ProductStructureManatement.ProductTree.Edit")]
        public async Task<List<ProductTreeDto>> SyncFromTemplateAsync(Guid topTreeId, Guid sourceTopTreeId)
        {
            var newTrees = await _productTreeManager.SyncFromTemplateAsync(topTreeId, sourceTopTreeId);
            return ObjectMapper.Map<List<ProductTree>, List<ProductTreeDto>>(newTrees);
        }




    }
}
