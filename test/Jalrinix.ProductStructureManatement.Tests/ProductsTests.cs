/*
 * Covers the products endpoints: creating a product together with its root node, paged filtering,
 * update, delete, lookup by data type and data id, and deriving instances from a template.
 * Template products keep their root in product-template-tree, while device products keep theirs in
 * product-tree. Derived instances copy the template's nodes, with FromTemplateId pointing back to
 * each source node.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Xunit;

namespace Jalrinix.ProductStructureManatement;

[Collection("host")]
public class ProductsTests
{
    private readonly HostFixture F;

    public ProductsTests(HostFixture fixture) => F = fixture;

    [Fact] // 1
    public async Task Create_puts_the_root_in_the_template_or_the_instance_tree()
    {
        // Seeds the node levels, so the new roots get the default level that the level tests look
        // up by the same name.
        await F.PostAsync("product-tree-node-level/init");
        var template = await F.CreateProductAsync("Line 1", ProductType.ProductionLineTemplate);
        var templateRoot = await F.GetAsync<ProductTemplateTreeDto>($"product-template-tree/{template.TreeId}");
        // A template's root lives in the template tree at level 1 and points back to its product.
        Assert.Equal((template.Id, "系统", 1), (templateRoot.ProductId, templateRoot.NodeLevel, templateRoot.Level));
        var device = await F.CreateProductAsync("Device 1", ProductType.Device, Guid.NewGuid());
        var root = await F.GetAsync<ProductTreeDto>($"product-tree/{device.TreeId}");
        // A device's root lives in product-tree and takes the product's data id as DeviceId and
        // the product name as DeviceName.
        Assert.Equal((device.Id, device.DataId, "Device 1", "系统"), (root.ProductId, root.DeviceId, root.DeviceName, root.NodeLevel));
        // The template's TreeId is absent from product-tree, so a GET there answers 404.
        await F.ErrorAsync(404, HttpMethod.Get, $"product-tree/{template.TreeId}");
        // A DeviceModel product with no DataId is refused with 403.
        var error = await F.ErrorAsync(403, HttpMethod.Post, "products", new ProductCreateDto { ProductName = "M", DataType = ProductType.DeviceModel });
        Assert.Contains("必须指定设备模型id或者设备id", error);
    }

    [Fact] // 2
    public async Task List_get_update_and_delete_filter_and_page_alike()
    {
        var first = await F.CreateProductAsync("Filtered A", ProductType.Device, Guid.NewGuid());
        await F.CreateProductAsync("Filtered B", ProductType.Device, Guid.NewGuid());
        await F.CreateProductAsync("Filtered C", ProductType.ProductionLine);
        // Filtered C is a ProductionLine, so only two rows match. Page size 1 with skip 1 returns
        // the second one, Filtered B, while TotalCount still counts both.
        var page = await F.GetAsync<PagedResultDto<ProductsDto>>("products?Filter=Filtered&DataType=Device&MaxResultCount=1&SkipCount=1");
        Assert.Equal(2, page.TotalCount);
        Assert.Equal("Filtered B", page.Items.Single().ProductName);
        // The update sends the full DTO, keeping DataType, DataId and TreeId alongside the new
        // name.
        var update = new ProductUpdateDto { ProductName = "Renamed", DataType = ProductType.Device, DataId = first.DataId, TreeId = first.TreeId };
        await F.CallAsync<ProductsDto>(HttpMethod.Put, $"products/{first.Id}", update);
        Assert.Equal("Renamed", (await F.GetAsync<ProductsDto>($"products/{first.Id}")).ProductName);
        await F.CallAsync<object>(HttpMethod.Delete, $"products/{first.Id}");
        await F.ErrorAsync(404, HttpMethod.Get, $"products/{first.Id}");
    }

    [Fact] // 3
    public async Task Finds_a_product_by_data_type_and_data_id()
    {
        var dataId = Guid.NewGuid();
        var product = await F.CreateProductAsync("By data id", ProductType.Device, dataId);
        // The path carries the data id, not the product id, and productType selects the kind of
        // data.
        Assert.Equal(product.Id, (await F.GetAsync<ProductsDto>($"products/{dataId}/by-data-id?productType=Device")).Id);
    }

    [Fact] // 4
    public async Task Derives_instances_with_trees_made_from_the_template()
    {
        var template = await F.CreateProductAsync("Derived model", ProductType.DeviceModel, Guid.NewGuid());
        var child = await F.AddTemplateNodeAsync(template.TreeId, "Drive");
        var grandchild = await F.AddTemplateNodeAsync(child.Id, "Gear");
        var deviceId = Guid.NewGuid();
        // Count=2 makes two instances that share the same DeviceId, code and name.
        await F.PostAsync("products/derive-instance",
            new DeriveProductDto { ProductId = template.Id, Count = 2, DeviceId = deviceId, DeviceCode = "D-1", DeviceName = "Derived device" });
        var instances = await F.GetAsync<PagedResultDto<ProductsDto>>($"products?FromTemplateId={template.Id}");
        Assert.Equal(2, instances.TotalCount);
        // The template's ChildCount equals the number of its derived instances.
        Assert.Equal(2, (await F.GetAsync<ProductsDto>($"products/{template.Id}")).ChildCount);
        foreach (var instance in instances.Items)
        {
            Assert.Equal((ProductType.Device, deviceId), (instance.DataType, instance.DataId));
            var root = await F.GetAsync<ProductTreeDto>($"product-tree/with-children?parentNodeId={instance.TreeId}");
            // Each instance root points to the template root through FromTemplateId and takes the
            // device id, the code and its own product id.
            Assert.Equal((template.TreeId, deviceId, "D-1", instance.Id), (root.FromTemplateId!.Value, root.DeviceId!.Value, root.DeviceCode, root.ProductId!.Value));
            // Drive and Gear are copied one level each, and each copy names its template node.
            Assert.Equal((child.Id, grandchild.Id), (root.Children.Single().FromTemplateId!.Value, root.Children.Single().Children.Single().FromTemplateId!.Value));
        }

        // Deriving from an instance rather than from a device model or line template is refused
        // with 403.
        var error = await F.ErrorAsync(403, HttpMethod.Post, "products/derive-instance", new DeriveProductDto { ProductId = instances.Items[0].Id, Count = 1 });
        Assert.Contains("只允许设备模型或者生产线模板派生实例", error);
    }
}
