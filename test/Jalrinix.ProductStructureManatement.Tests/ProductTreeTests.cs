/*
 * Drives the product-tree endpoints end to end through the shared host fixture: node CRUD, tree
 * queries and their filters, linking and binding devices, enable and disable propagation, optional
 * models, spare parts, reordering, and syncing from a template tree. Most tests start from a fresh
 * product made by the fixture, whose TreeId is its root node. Children are then added with
 * AddNodeAsync or linked as devices with the Devices helper. Ids such as Pump1, Pump2, Motor1,
 * Bearing and Seal come statically from HostFixture, so expected names, codes and stock counts
 * depend on its seed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Xunit;
using static Jalrinix.ProductStructureManatement.HostFixture;
using SparePartProductDto = Jalrinix.SparePart.Products.ProductDto;

namespace Jalrinix.ProductStructureManatement;

[Collection("host")]
public class ProductTreeTests
{
    private readonly HostFixture F;

    public ProductTreeTests(HostFixture fixture) => F = fixture;

    /// <summary>
    /// Creates a Device product whose data id is the device id. The id is random unless one is
    /// given, so each call yields an independent tree root in TreeId.
    /// </summary>
    private async Task<ProductsDto> NewDeviceAsync(Guid? deviceId = null) =>
        await F.CreateProductAsync("Device", ProductType.Device, deviceId ?? Guid.NewGuid());

    /// <summary>
    /// Creates a production-line product with its own random data id; its DataId can then be linked
    /// as a device elsewhere.
    /// </summary>
    private Task<ProductsDto> NewLineAsync() => F.CreateProductAsync("Line", ProductType.ProductionLine, Guid.NewGuid());

    private Task<ProductTreeDto> GetNodeAsync(Guid id) => F.GetAsync<ProductTreeDto>($"product-tree/{id}");

    /// <summary>
    /// Builds a link or bind request for treeId. Every device gets placeholder code C and name N,
    /// which is why linked device nodes later appear named N. Passing no ids yields an empty
    /// Devices list, which bind-device treats as clearing the binding.
    /// </summary>
    private static TreeLinkDeviceDto Devices(Guid treeId, params Guid[] ids) =>
        new() { TreeId = treeId, Devices = ids.Select(x => new DeviceDto { Id = x, Code = "C", Name = "N" }).ToList() };

    [Fact] // 5
    public async Task Nodes_are_created_read_listed_updated_and_deleted()
    {
        var root = (await NewDeviceAsync()).TreeId;
        var a = await F.AddNodeAsync(root, "A");
        var b = await F.AddNodeAsync(root, "B");
        // The first child of a root is expected at level 2, with the parent's code plus .00001;
        // for example, root code X gives X.00001.
        Assert.Equal(("A", 2, $"{(await GetNodeAsync(root)).Code}.00001"), ((await GetNodeAsync(a.Id)).NodeName, a.Level, a.Code));
        Assert.Contains((await F.GetAsync<PagedResultDto<ProductTreeDto>>("product-tree?MaxResultCount=1000")).Items, x => x.Id == b.Id);
        // The update resends ParentId together with the new name.
        await F.CallAsync<object>(HttpMethod.Put, $"product-tree/{a.Id}", new ProductTreeUpdateDto { ParentId = root, NodeName = "A2" });
        Assert.Equal("A2", (await GetNodeAsync(a.Id)).NodeName);
        // A node that still has children, here the root with A and B, cannot be deleted and
        // answers 403 with this message.
        Assert.Equal("请先删除子节点", await F.ErrorAsync(403, HttpMethod.Delete, $"product-tree/{root}"));
        await F.CallAsync<object>(HttpMethod.Delete, $"product-tree/{b.Id}");
        await F.ErrorAsync(404, HttpMethod.Get, $"product-tree/{b.Id}");
        // Creating a node with no ParentId is refused with 403.
        Assert.Contains("必须指定", await F.ErrorAsync(403, HttpMethod.Post, "product-tree", new ProductTreeCreateDto { NodeName = "Orphan" }));
    }

    [Fact] // 6
    public async Task Tree_of_a_new_device_is_made_and_filters_reach_the_repository()
    {
        // The tree for Pump1 is requested although no product was created for it here. The
        // response already carries the device's name and code from fixture data.
        var tree = await F.GetAsync<ProductTreeDto>($"product-tree/tree?ProductType=Device&DataId={Pump1}");
        Assert.Equal(("Pump 01", "P-01", Pump1), (tree.DeviceName, tree.DeviceCode, tree.DeviceId!.Value));
        var repair = await F.PostAsync<ProductTreeDto>("product-tree", new ProductTreeCreateDto { ParentId = tree.Id, NodeName = "R", BusinessType = "repair" });
        var other = await F.AddNodeAsync(tree.Id, "O");
        var disabled = await F.AddNodeAsync(tree.Id, "D");
        await F.PostAsync($"product-tree/disable?treeId={disabled.Id}");
        // Sorts child names so the comparisons do not depend on creation or return order.
        string Names(ProductTreeDto dto) => string.Join(",", dto.Children.Select(x => x.NodeName).OrderBy(x => x));
        var url = $"product-tree/tree?ProductType=Device&DataId={Pump1}";
        // With no filter all three children come back, including the disabled D.
        Assert.Equal("D,O,R", Names(await F.GetAsync<ProductTreeDto>(url)));
        // IsEnabled=true drops D, and BusinessType=repair keeps only R, the one node created with
        // that business type.
        Assert.Equal("O,R", Names(await F.GetAsync<ProductTreeDto>(url + "&IsEnabled=true")));
        Assert.Equal("R", Names(await F.GetAsync<ProductTreeDto>(url + "&BusinessType=repair")));
        // An unknown device id is refused with 403 instead of producing an empty tree.
        Assert.Contains("请检查设备", await F.ErrorAsync(403, HttpMethod.Get, $"product-tree/tree?ProductType=Device&DataId={Guid.NewGuid()}"));
        var model = await F.CreateProductAsync("Line template", ProductType.ProductionLineTemplate);
        var node = await F.AddTemplateNodeAsync(model.TreeId, "bound");
        Guid bound = Guid.NewGuid(), deviceId = Guid.NewGuid();
        // The template node bound is bound to device model id bound, and two device models are
        // linked under the template root. The Guid bound is then reused as the DeviceId of a
        // derived instance.
        await F.PostAsync("product-template-tree/bind-device-model", new TemplateTreeLinkDeviceModelDto { TreeId = node.Id, DeviceModels = { new() { Id = bound } } });
        await F.PostAsync("product-template-tree/link-device-model", new TemplateTreeLinkDeviceModelDto { TreeId = model.TreeId, DeviceModels = { new() { Id = Guid.NewGuid() }, new() { Id = deviceId } } });
        // Derives two instances, one with DeviceId bound and one with DeviceId deviceId. The query
        // below reads the second one as a ProductionLine.
        foreach (var id in new[] { bound, deviceId })
            await F.PostAsync("products/derive-instance", new DeriveProductDto { ProductId = model.Id, Count = 1, DeviceId = id });
        url = $"product-tree/tree?ProductType=ProductionLine&DataId={deviceId}";
        // Without ContaineExtraChildTree, no child tree is attached.
        Assert.Null((await F.GetAsync<ProductTreeDto>(url)).Children[0].ChildObjectTree);
        var children = (await F.GetAsync<ProductTreeDto>(url + "&ContaineExtraChildTree=true")).Children;
        // With the flag set, the first child carries the tree whose DeviceId is bound and the
        // second child has none.
        Assert.Equal((bound, null), (children[0].ChildObjectTree.DeviceId, children[1].ChildObjectTree));
    }

    [Fact] // 7
    public async Task Tree_by_product_type_is_sorted_drops_disabled_nodes_and_attaches_device_trees()
    {
        var product = await NewLineAsync();
        // b and c share sort 3 while a has sort 0, so the expected order follows sort number
        // rather than creation order.
        await F.AddNodeAsync(product.TreeId, "b", 3);
        var disabled = await F.AddNodeAsync(product.TreeId, "c", 3);
        await F.AddNodeAsync(product.TreeId, "a", 0);
        await F.PostAsync($"product-tree/disable?treeId={disabled.Id}");
        var bound = await NewLineAsync();
        // Links two devices under product's root: bound's data id, which has its own product tree,
        // and a random id with no product behind it.
        await F.PostAsync("product-tree/link-device", Devices(product.TreeId, bound.DataId!.Value, Guid.NewGuid()));
        // Links product back under bound's tree, so the two trees reference each other; the
        // request below must still return.
        await F.PostAsync("product-tree/link-device", Devices(bound.TreeId, product.DataId!.Value));
        var url = $"product-tree/tree-by-product-type?productType=ProductionLine&dataId={product.DataId}&containeExtraChildTree=true";
        var tree = await F.GetAsync<ProductTreeDto>(url);
        // The disabled c is absent without any filter. The two linked device nodes, both named N,
        // sit between a at sort 0 and b at sort 3, consistent with link-device numbering them 1
        // and 2.
        Assert.Equal("a,N,N,b", string.Join(",", tree.Children.Select(x => x.NodeName)));
        // Only the node linked to bound gets bound's tree as ChildObjectTree; the random id gets
        // none.
        Assert.Equal((bound.TreeId, null), (tree.Children[1].ChildObjectTree.Id, tree.Children[2].ChildObjectTree));
        // With isEnabled=true five children come back, so c is included under that flag.
        Assert.Equal(5, (await F.GetAsync<ProductTreeDto>(url + "&isEnabled=true")).Children.Count);
    }

    [Fact] // 8
    public async Task Children_of_a_node_direct_or_recursive_and_a_node_with_its_subtree()
    {
        var root = (await NewDeviceAsync()).TreeId;
        var a = await F.AddNodeAsync(root, "A");
        await F.AddNodeAsync(a.Id, "A1");
        var direct = await F.GetAsync<ListResultDto<ProductTreeDto>>($"product-tree/trees-by-parent-node?ParentNodeId={root}");
        var all = await F.GetAsync<ListResultDto<ProductTreeDto>>($"product-tree/trees-by-parent-node?ParentNodeId={root}&Recursive=true");
        // Both listings start with the parent node itself, named Device after the product, and
        // then list its children. Recursive=true adds the grandchild A1 after A.
        Assert.Equal(("Device,A", "Device,A,A1"), (string.Join(",", direct.Items.Select(x => x.NodeName)), string.Join(",", all.Items.Select(x => x.NodeName))));
        // with-children nests rather than flattens: A1 is reached as the first child of the first
        // child.
        Assert.Equal("A1", (await F.GetAsync<ProductTreeDto>($"product-tree/with-children?parentNodeId={root}")).Children[0].Children[0].NodeName);
        // An unknown parent id answers 403 here, not 404.
        Assert.Equal("树节点不存在", await F.ErrorAsync(403, HttpMethod.Get, $"product-tree/trees-by-parent-node?ParentNodeId={Guid.NewGuid()}"));
    }

    [Fact] // 9
    public async Task Devices_are_linked_and_unlinked_as_child_nodes()
    {
        var root = (await NewDeviceAsync()).TreeId;
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        await F.PostAsync("product-tree/link-device", Devices(root, first, second));
        var children = (await F.GetAsync<ProductTreeDto>($"product-tree/with-children?parentNodeId={root}")).Children;
        // Each linked device becomes a child node holding its DeviceId, numbered 1 and 2 in
        // request order.
        Assert.Equal(new[] { (first, 1), (second, 2) }, children.Select(x => (x.DeviceId!.Value, x.SortNum)));
        await F.PostAsync("product-tree/un-link-device", Devices(root, first));
        // Unlinking by device id removes only that device's child node.
        Assert.Equal(second, (await F.GetAsync<ProductTreeDto>($"product-tree/with-children?parentNodeId={root}")).Children.Single().DeviceId);
    }

    [Fact] // 10
    public async Task Top_level_trees_are_linked_and_unlinked_under_a_node()
    {
        var parent = (await NewDeviceAsync()).TreeId;
        var child = (await NewDeviceAsync()).TreeId;
        // Linking a whole tree records it in the parent's LinkedChildren rather than adding a
        // child node.
        await F.PostAsync("product-tree/link-to", new LinkTreeToParentRequestDto { ParentNodeId = parent, ChildNodeId = child });
        Assert.Equal(child, (await GetNodeAsync(parent)).LinkedChildren.Single().ChildId);
        var inner = await F.AddNodeAsync(child, "inner");
        var error = await F.ErrorAsync(403, HttpMethod.Post, "product-tree/link-to", new LinkTreeToParentRequestDto { ParentNodeId = parent, ChildNodeId = inner.Id });
        // inner is not a root, so linking it is refused with this message.
        Assert.Equal("子节点必须是顶级节点", error);
        await F.PostAsync("product-tree/un-link-to", new UnLinkTreeToParentRequestDto { ParentNodeId = parent, ChildNodeId = child });
        // Unlinking with the same parent and child ids empties LinkedChildren.
        Assert.Empty((await GetNodeAsync(parent)).LinkedChildren);
    }

    [Fact] // 11
    public async Task Disable_takes_the_subtree_and_enable_takes_disabled_ancestors()
    {
        var root = (await NewDeviceAsync()).TreeId;
        var a = await F.AddNodeAsync(root, "A");
        var a1 = await F.AddNodeAsync(a.Id, "A1");
        // Disabling A also disables its descendant A1, as the next assertion checks.
        await F.PostAsync($"product-tree/disable?treeId={a.Id}");
        Assert.False((await GetNodeAsync(a1.Id)).IsEnabled);
        // Enabling A1 re-enables its disabled ancestor A as well.
        await F.PostAsync($"product-tree/enable?treeId={a1.Id}");
        Assert.True((await GetNodeAsync(a.Id)).IsEnabled && (await GetNodeAsync(a1.Id)).IsEnabled);
        // The root itself cannot be disabled.
        Assert.Equal("根节点无法禁用！", await F.ErrorAsync(403, HttpMethod.Post, $"product-tree/disable?treeId={root}"));
    }

    [Fact] // 12
    public async Task Binding_a_device_refuses_one_bound_elsewhere_or_of_another_model()
    {
        var root = (await NewDeviceAsync()).TreeId;
        var first = await F.AddNodeAsync(root, "First");
        var second = await F.AddNodeAsync(root, "Second");
        await F.PostAsync("product-tree/bind-device", Devices(first.Id, Pump2));
        Assert.Equal(Pump2, (await GetNodeAsync(first.Id)).DeviceId);
        // Pump2 is already bound to First, so binding it to Second fails with a message naming the
        // product and the node that holds it.
        Assert.Equal("设备已经被设备(Device)的节点(First)绑定", await F.ErrorAsync(403, HttpMethod.Post, "product-tree/bind-device", Devices(second.Id, Pump2)));
        // An empty device list clears First's binding. This also frees Pump2 for the last bind in
        // this test, which would otherwise hit the same error.
        await F.PostAsync("product-tree/bind-device", Devices(first.Id));
        Assert.Null((await GetNodeAsync(first.Id)).DeviceId);
        var pump = await F.GetPumpModelProductAsync();
        // An instance derived from the pump model; its tree only accepts devices of that model.
        await F.PostAsync("products/derive-instance", new DeriveProductDto { ProductId = pump.Id, Count = 1, DeviceId = Guid.NewGuid() });
        var instance = (await F.GetAsync<PagedResultDto<ProductsDto>>($"products?FromTemplateId={pump.Id}")).Items[0];
        // Motor1 is refused with a message naming the model Pump, while Pump2 then binds without
        // error.
        Assert.Equal("只能绑定模型Pump下的设备", await F.ErrorAsync(403, HttpMethod.Post, "product-tree/bind-device", Devices(instance.TreeId, Motor1)));
        await F.PostAsync("product-tree/bind-device", Devices(instance.TreeId, Pump2));
    }

    [Fact] // 13
    public async Task Optional_models_are_added_replaced_and_removed()
    {
        var node = (await NewDeviceAsync()).TreeId;
        // Each call makes a new random ModelId, so m2 and m3 are distinct entries on the same
        // node.
        ProductOptionalModelCreateDto Model(string name) => new() { TreeId = node, ModelId = Guid.NewGuid(), ModelName = name };
        await F.PostAsync("product-tree/product-optional-model", Model("m1"));
        var replacement = new ProductOptionalModelsCreateDto { ProductOptionalModels = { Model("m2"), Model("m3") } };
        // The plural endpoint replaces the node's whole set, so m1 is gone afterwards.
        await F.PostAsync("product-tree/product-optional-models", replacement);
        Assert.Equal("m2,m3", string.Join(",", (await GetNodeAsync(node)).OptionalModels.Select(x => x.ModelName).OrderBy(x => x)));
        // Removal is by TreeId and ModelId in the query string. The id of m2 is taken from the
        // request object because the ids were made locally.
        await F.CallAsync<object>(HttpMethod.Delete, $"product-tree/product-optional-model?TreeId={node}&ModelId={replacement.ProductOptionalModels[0].ModelId}");
        Assert.Equal("m3", (await GetNodeAsync(node)).OptionalModels.Single().ModelName);
    }

    [Fact] // 14
    public async Task Spare_parts_are_added_from_the_catalogue_removed_and_listed_with_stock()
    {
        var device = await NewDeviceAsync();
        var node = await F.AddNodeAsync(device.TreeId, "Bearing seat");
        // Without ProductTreeId the parts attach to the device's root node, which is named Device
        // after the product.
        await F.PostAsync("product-tree/product-spare-parts", new ProductSparePartsCreateDto { DeviceId = device.DataId, SparePartIds = { Bearing, Seal } });
        // Seal is added again on node, which gives a second, separate Seal row.
        await F.PostAsync("product-tree/product-spare-parts", new ProductSparePartsCreateDto { DeviceId = device.DataId, ProductTreeId = node.Id, SparePartIds = { Seal } });
        var url = $"product-tree/product-spare-parts?DeviceId={device.DataId}";
        var parts = (await F.GetAsync<ListResultDto<ProductSparePartDto>>(url)).Items;
        // Each row carries the part name, a stock count and the owning node's name, for example
        // Bearing 12 Device. The rows are sorted before comparing.
        Assert.Equal("Bearing 12 Device,Seal 4 Bearing seat,Seal 4 Device", string.Join(",", parts.Select(x => $"{x.Name} {x.Num} {x.ProductTreeName}").Order()));
        Assert.Single((await F.GetAsync<ListResultDto<ProductSparePartDto>>(url + $"&ProductTreeId={node.Id}")).Items);
        // parts[0] is whichever row came first unsorted; removing any one of the three rows leaves
        // two.
        await F.CallAsync<object>(HttpMethod.Delete, $"product-tree/product-spare-part?productSparePartId={parts[0].Id}");
        Assert.Equal(2, (await F.GetAsync<ListResultDto<ProductSparePartDto>>(url)).Items.Count);
    }

    [Fact] // 15
    public async Task Bindable_spare_parts_match_the_template_parts_in_the_catalogue()
    {
        var pump = await F.GetPumpModelProductAsync();
        var part = new ProductTemplateSparePartCreateDto { Name = "Bearing", Specification = "6204" };
        // Adds template spare part Bearing, specification 6204, on the pump model's root for
        // PumpModel.
        await F.PostAsync("product-template-tree/product-template-spare-parts",
            new ProductTemplateSparePartsCreateDto { ProductTemplateTreeId = pump.TreeId, DeviceModelId = PumpModel, ProductTemplateSpareParts = { part } });
        var byDevice = await F.GetAsync<ListResultDto<SparePartProductDto>>($"product-tree/bindable-spare-part-by-device-id?deviceId={Pump2}");
        // For Pump2 the template part matches two catalogue products by code, B-6204 and
        // B-6204-2RS, in this order.
        Assert.Equal("B-6204,B-6204-2RS", string.Join(",", byDevice.Items.Select(x => x.ProductCode)));
        await F.PostAsync("products/derive-instance", new DeriveProductDto { ProductId = pump.Id, Count = 1, DeviceId = Guid.NewGuid() });
        var instance = (await F.GetAsync<PagedResultDto<ProductsDto>>($"products?FromTemplateId={pump.Id}&MaxResultCount=1")).Items[0];
        // The derived instance's root reaches the same two products through its template.
        var byNode = await F.GetAsync<ListResultDto<SparePartProductDto>>($"product-tree/bindable-spare-part?productTreeId={instance.TreeId}");
        Assert.Equal(2, byNode.Items.Count);
        // A device product not derived from the template has nothing bindable.
        Assert.Empty((await F.GetAsync<ListResultDto<SparePartProductDto>>($"product-tree/bindable-spare-part?productTreeId={(await NewDeviceAsync()).TreeId}")).Items);
    }

    [Fact] // 16
    public async Task Device_ids_follow_the_devices_bound_in_a_tree()
    {
        var a = await NewDeviceAsync();
        var b = await NewDeviceAsync();
        var c = await NewDeviceAsync();
        await F.PostAsync("product-tree/link-device", Devices(a.TreeId, b.DataId!.Value));
        var d = Guid.NewGuid();
        await F.PostAsync("product-tree/link-device", Devices(b.TreeId, c.DataId!.Value));
        // The links form a chain a, b, c. c then links d, a device with no product, and also a,
        // which closes a cycle back to the start.
        await F.PostAsync("product-tree/link-device", Devices(c.TreeId, d, a.DataId!.Value));
        // The walk from a returns each device once, in visit order a, b, c, d, despite the cycle.
        // Values are compared as Guid? because DataId is nullable.
        Assert.Equal(new[] { a.DataId, b.DataId, c.DataId, d }, (await F.GetAsync<List<Guid>>($"product-tree/device-ids?deviceId={a.DataId}")).Select(x => (Guid?)x));
    }

    [Fact] // 17
    public async Task Reorder_puts_a_node_before_or_after_another()
    {
        var root = (await NewDeviceAsync()).TreeId;
        var n = new List<ProductTreeDto>();
        // Creates three children n0, n1 and n2 with SortNum 0, 1 and 2.
        for (var i = 0; i < 3; i++) n.Add(await F.AddNodeAsync(root, $"n{i}", i));
        // position=1 places n2 before n0. The returned siblings are renumbered from 0: n2 0, n0 1,
        // n1 2.
        var before = await F.PostAsync<List<ProductTreeDto>>($"product-tree/re-order?sourceId={n[2].Id}&targetId={n[0].Id}&position=1");
        Assert.Equal("n2 0,n0 1,n1 2", string.Join(",", before.Select(x => $"{x.NodeName} {x.SortNum}")));
        // position=2 places n2 after n0, starting from the order left by the previous call.
        var after = await F.PostAsync<List<ProductTreeDto>>($"product-tree/re-order?sourceId={n[2].Id}&targetId={n[0].Id}&position=2");
        Assert.Equal("n0,n2,n1", string.Join(",", after.Select(x => x.NodeName)));
    }

    [Fact] // 18
    public async Task Sync_adds_the_template_nodes_that_the_instance_lacks()
    {
        var template = await F.CreateProductAsync("Synced model", ProductType.DeviceModel, Guid.NewGuid());
        await F.AddTemplateNodeAsync(template.TreeId, "kept");
        // Derives one instance from a DeviceModel template that already has kept, so the instance
        // gets a copy of kept.
        await F.PostAsync("products/derive-instance", new DeriveProductDto { ProductId = template.Id, Count = 1 });
        var instance = (await F.GetAsync<PagedResultDto<ProductsDto>>($"products?FromTemplateId={template.Id}")).Items[0];
        // Nodes added to the template after derivation are missing from the instance.
        var added = await F.AddTemplateNodeAsync(template.TreeId, "added");
        var addedChild = await F.AddTemplateNodeAsync(added.Id, "added child");
        var url = $"product-tree/sync-from-template?topTreeId={instance.TreeId}&sourceTopTreeId={template.TreeId}";
        var synced = await F.PostAsync<List<ProductTreeDto>>(url);
        // Sync returns only the nodes it created, parent before child, each linked to its template
        // node through FromTemplateId; kept is not copied again.
        Assert.Equal(new[] { added.Id, addedChild.Id }, synced.Select(x => x.FromTemplateId!.Value));
        // A second sync finds nothing missing and returns an empty list.
        Assert.Empty(await F.PostAsync<List<ProductTreeDto>>(url));
    }
}
