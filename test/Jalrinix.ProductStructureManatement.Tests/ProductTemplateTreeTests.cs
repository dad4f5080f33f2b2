using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.DeviceModelManagement.DeviceModels;
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Jalrinix.WorkList.Sops;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Xunit;
using static Jalrinix.ProductStructureManatement.HostFixture;

namespace Jalrinix.ProductStructureManatement;

[Collection("host")]
public class ProductTemplateTreeTests
{
    private const string Api = "product-template-tree";
    private readonly HostFixture F;

    public ProductTemplateTreeTests(HostFixture fixture) => F = fixture;

    private async Task<ProductsDto> NewModelAsync(Guid? modelId = null) =>
        await F.CreateProductAsync("Model", ProductType.DeviceModel, modelId ?? Guid.NewGuid());

    private Task<ProductTemplateTreeDto> GetNodeAsync(Guid id) => F.GetAsync<ProductTemplateTreeDto>($"{Api}/{id}");

    private Task<ProductTemplateTreeDto> GetSubtreeAsync(Guid id) => F.GetAsync<ProductTemplateTreeDto>($"{Api}/with-children?parentNodeId={id}");

    private static TemplateTreeLinkDeviceModelDto Models(Guid treeId, params Guid[] ids) =>
        new() { TreeId = treeId, DeviceModels = ids.Select(x => new DeviceModelDto { Id = x, Name = "M" }).ToList() };

    [Fact] // 19
    public async Task Nodes_are_created_read_listed_updated_and_deleted()
    {
        var product = await F.CreateProductAsync("Line", ProductType.ProductionLineTemplate);
        var top = await F.PostAsync<ProductTemplateTreeDto>(Api, new ProductTemplateTreeCreateDto { ProductId = product.Id, NodeName = "Top" });
        Assert.Equal((product.Id, 1), (top.ProductId!.Value, top.Level));
        var model = Guid.NewGuid();
        await F.PostAsync($"{Api}/link-device-model", Models(product.TreeId, model));
        var child = (await GetSubtreeAsync(product.TreeId)).Children.Single();
        await F.CallAsync<object>(HttpMethod.Put, $"{Api}/{child.Id}", new ProductTemplateTreeUpdateDto { ParentId = product.TreeId, NodeName = "Renamed" });
        Assert.Equal(("Renamed", model), ((await GetNodeAsync(child.Id)).NodeName, (await GetNodeAsync(child.Id)).DeviceModelId!.Value));
        Assert.Contains((await F.GetAsync<PagedResultDto<ProductTemplateTreeDto>>($"{Api}?MaxResultCount=1000")).Items, x => x.Id == top.Id);
        Assert.Equal("请先删除子节点", await F.ErrorAsync(403, HttpMethod.Delete, $"{Api}/{product.TreeId}"));
        await F.CallAsync<object>(HttpMethod.Delete, $"{Api}/{child.Id}");
        await F.ErrorAsync(404, HttpMethod.Get, $"{Api}/{child.Id}");
        Assert.Contains("必须指定", await F.ErrorAsync(403, HttpMethod.Post, Api, new ProductTemplateTreeCreateDto { NodeName = "Orphan" }));
    }

    [Fact] // 20
    public async Task Children_of_a_node_and_a_node_with_its_subtree()
    {
        var root = (await NewModelAsync()).TreeId;
        var a = await F.AddTemplateNodeAsync(root, "A");
        await F.AddTemplateNodeAsync(a.Id, "A1");
        var direct = await F.GetAsync<ListResultDto<ProductTemplateTreeDto>>($"{Api}/trees-by-parent-node?ParentNodeId={root}");
        var all = await F.GetAsync<ListResultDto<ProductTemplateTreeDto>>($"{Api}/trees-by-parent-node?ParentNodeId={root}&Recursive=true");
        Assert.Equal((2, 3), (direct.Items.Count, all.Items.Count));
        Assert.Equal("A1", (await GetSubtreeAsync(root)).Children[0].Children[0].NodeName);
        Assert.Equal("树节点不存在", await F.ErrorAsync(403, HttpMethod.Get, $"{Api}/trees-by-parent-node?ParentNodeId={Guid.NewGuid()}"));
    }

    [Fact] // 21
    public async Task Tree_of_a_new_device_model_is_made_and_bound_model_trees_are_attached()
    {
        var motor = await F.GetAsync<ProductTemplateTreeDto>($"{Api}/tree?ProductType=DeviceModel&DataId={MotorModel}");
        Assert.Equal((MotorModel, "Motor"), (motor.DeviceModelId!.Value, motor.DeviceModelName));
        var product = await NewModelAsync();
        var b = await F.AddTemplateNodeAsync(product.TreeId, "b", 2);
        var a = await F.AddTemplateNodeAsync(product.TreeId, "a", 1);
        await F.PostAsync($"{Api}/bind-device-model", Models(b.Id, MotorModel));
        await F.PostAsync($"{Api}/bind-device-model", Models(a.Id, Guid.NewGuid()));
        await F.PostAsync($"{Api}/link-device-model", Models(motor.Id, product.DataId!.Value));
        var tree = await F.GetAsync<ProductTemplateTreeDto>($"{Api}/tree?ProductType=DeviceModel&DataId={product.DataId}&ContaineExtraChildTree=true");
        Assert.Equal(("a", motor.Id), (tree.Children[0].NodeName, tree.Children[1].ChildObjectTree.Id));
        var byType = await F.GetAsync<ProductTemplateTreeDto>($"{Api}/tree-by-product-type?productType=DeviceModel&dataId={product.DataId}&containeExtraChildTree=true");
        Assert.Equal(("a", motor.Id), (byType.Children[0].NodeName, byType.Children[1].ChildObjectTree.Id));
    }

    [Fact] // 22
    public async Task Binding_a_device_model_refuses_the_model_of_an_ancestor()
    {
        var root = (await NewModelAsync()).TreeId;
        var a = await F.AddTemplateNodeAsync(root, "A");
        var a1 = await F.AddTemplateNodeAsync(a.Id, "A1");
        var model = Guid.NewGuid();
        await F.PostAsync($"{Api}/bind-device-model", Models(a.Id, model));
        Assert.Equal("同一设备模型不能绑定在上下级的多个节点上", await F.ErrorAsync(403, HttpMethod.Post, $"{Api}/bind-device-model", Models(a1.Id, model)));
        await F.PostAsync($"{Api}/bind-device-model", Models(a.Id));
        Assert.Null((await GetNodeAsync(a.Id)).DeviceModelId);
    }

    [Fact] // 23
    public async Task Enable_disable_reorder_and_links_work_as_on_instance_trees()
    {
        var root = (await NewModelAsync()).TreeId;
        var n = new List<ProductTemplateTreeDto>();
        for (var i = 0; i < 3; i++) n.Add(await F.AddTemplateNodeAsync(root, $"n{i}", i));
        var leaf = await F.AddTemplateNodeAsync(n[0].Id, "leaf");
        await F.PostAsync($"{Api}/disable?treeId={n[0].Id}");
        Assert.False((await GetNodeAsync(leaf.Id)).IsEnabled);
        await F.PostAsync($"{Api}/enable?treeId={leaf.Id}");
        Assert.True((await GetNodeAsync(n[0].Id)).IsEnabled);
        Assert.Equal("根节点无法禁用！", await F.ErrorAsync(403, HttpMethod.Post, $"{Api}/disable?treeId={root}"));
        var before = await F.PostAsync<List<ProductTemplateTreeDto>>($"{Api}/re-order?sourceId={n[2].Id}&targetId={n[0].Id}&position=1");
        Assert.Equal("n2,n0,n1", string.Join(",", before.Select(x => x.NodeName)));
        var other = (await NewModelAsync()).TreeId;
        await F.PostAsync($"{Api}/link-to", new LinkTreeToParentRequestDto { ParentNodeId = n[1].Id, ChildNodeId = other });
        Assert.Equal(other, (await GetNodeAsync(n[1].Id)).LinkedChildren.Single().ChildId);
        Assert.Equal("子节点必须是顶级节点", await F.ErrorAsync(403, HttpMethod.Post, $"{Api}/link-to", new LinkTreeToParentRequestDto { ParentNodeId = root, ChildNodeId = leaf.Id }));
        await F.PostAsync($"{Api}/un-link-to", new UnLinkTreeToParentRequestDto { ParentNodeId = n[1].Id, ChildNodeId = other });
        Assert.Empty((await GetNodeAsync(n[1].Id)).LinkedChildren);
    }

    [Fact] // 24
    public async Task Device_models_are_linked_and_unlinked_as_child_nodes()
    {
        var root = (await NewModelAsync()).TreeId;
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        await F.PostAsync($"{Api}/link-device-model", Models(root, first, second));
        Assert.Equal(new[] { first, second }, (await GetSubtreeAsync(root)).Children.Select(x => x.DeviceModelId!.Value));
        await F.PostAsync($"{Api}/un-link-device-model", Models(root, first));
        Assert.Equal(second, (await GetSubtreeAsync(root)).Children.Single().DeviceModelId);
    }

    [Fact] // 25
    public async Task Replacing_optional_models_keeps_those_from_another_template()
    {
        var source = (await NewModelAsync()).TreeId;
        var sourceNode = await F.AddTemplateNodeAsync(source, "S");
        ProductOptionalModelCreateDto Model(Guid tree, string name) => new() { TreeId = tree, ModelId = Guid.NewGuid(), ModelName = name };
        await F.PostAsync($"{Api}/product-optional-model", Model(sourceNode.Id, "inherited"));
        var target = (await NewModelAsync()).TreeId;
        var node = (await F.PostAsync<List<ProductTemplateTreeDto>>($"{Api}/sync-from-template?topTreeId={target}&sourceTopTreeId={source}")).Single().Id;
        await F.PostAsync($"{Api}/product-optional-model", Model(node, "own"));
        var replacement = Model(node, "new");
        await F.PostAsync($"{Api}/product-optional-models", new ProductOptionalModelsCreateDto { ProductOptionalModels = { replacement } });
        var models = (await GetNodeAsync(node)).OptionalModels;
        Assert.Equal("inherited S,new -", string.Join(",", models.OrderBy(x => x.ModelName).Select(x => $"{x.ModelName} {(x.SourceTemplateTreeId == sourceNode.Id ? "S" : "-")}")));
        await F.CallAsync<object>(HttpMethod.Delete, $"{Api}/product-optional-model?TreeId={node}&ModelId={replacement.ModelId}");
        Assert.Equal("inherited", (await GetNodeAsync(node)).OptionalModels.Single().ModelName);
    }

    [Fact] // 26
    public async Task Template_spare_parts_are_added_updated_removed_and_listed()
    {
        var product = await NewModelAsync();
        var node = await F.AddTemplateNodeAsync(product.TreeId, "Seat");
        await F.PostAsync($"{Api}/product-template-spare-parts", new ProductTemplateSparePartsCreateDto
            { DeviceModelId = product.DataId, ProductTemplateSpareParts = { new() { Name = "p1" }, new() { Name = "p2" } } });
        await F.PostAsync($"{Api}/product-template-spare-parts", new ProductTemplateSparePartsCreateDto
            { DeviceModelId = product.DataId, ProductTemplateTreeId = node.Id, ProductTemplateSpareParts = { new() { Name = "p3" } } });
        var url = $"{Api}/product-template-spare-parts?DeviceModelId={product.DataId}";
        var all = (await F.GetAsync<ListResultDto<ProductTemplateSparePartDto>>(url)).Items;
        Assert.Equal("p1 Model,p2 Model,p3 Seat", string.Join(",", all.Select(x => $"{x.Name} {x.ProductTemplateTreeName}").Order()));
        var p3 = (await F.GetAsync<ListResultDto<ProductTemplateSparePartDto>>(url + $"&ProductTemplateTreeId={node.Id}")).Items.Single();
        await F.CallAsync<object>(HttpMethod.Put, $"{Api}/product-template-spare-part",
            new ProductTemplateSparePartUpdateDto { Id = p3.Id, ProductTemplateTreeId = node.Id, DeviceModelId = product.DataId, Name = "p3b" });
        var updated = (await F.GetAsync<ListResultDto<ProductTemplateSparePartDto>>(url + $"&ProductTemplateTreeId={node.Id}")).Items.Single();
        Assert.Equal(("p3b", product.DataId), (updated.Name, updated.EntityId));
        await F.CallAsync<object>(HttpMethod.Delete, $"{Api}/product-template-spare-part?productTemplateTreeId={node.Id}&productTemplateSparePartId={updated.Id}");
        Assert.Equal(2, (await F.GetAsync<ListResultDto<ProductTemplateSparePartDto>>(url)).Items.Count);
    }

    [Fact] // 27 (and 19: a quoted subtree is deleted from its quote node only)
    public async Task Quoting_copies_a_subtree_and_its_quotes_and_cancelling_clears_them()
    {
        var pump = await F.GetPumpModelProductAsync();
        var quoted = await F.AddTemplateNodeAsync(pump.TreeId, "Quoted");
        var quotedChild = await F.AddTemplateNodeAsync(quoted.Id, "Quoted child");
        var sops = (SopAppService)F.Services.GetRequiredService<ISopAppService>();
        async Task<ProductTemplateTreeDto> QuoteAsync()
        {
            await F.PostAsync($"{Api}/copy-by-node?nodeId={quoted.Id}");
            return (await GetSubtreeAsync(pump.TreeId)).Children.Last(x => x.QuoteFromTemplateId == quoted.Id);
        }

        var quote = await QuoteAsync();
        var copy = quote.Children.Single();
        Assert.Equal(("Pump", quotedChild.Id, null), (quote.QuoteFromTemplateName, copy.QuoteFromTemplateId!.Value, copy.QuoteFromTemplateName));
        Assert.Equal(quotedChild.Id, sops.Quotes[copy.Id]);
        Assert.Equal("请使用引用节点删除", await F.ErrorAsync(403, HttpMethod.Delete, $"{Api}/{copy.Id}"));
        await F.CallAsync<object>(HttpMethod.Delete, $"{Api}/{quote.Id}");
        await F.ErrorAsync(404, HttpMethod.Get, $"{Api}/{copy.Id}");
        quote = await QuoteAsync();
        await F.PostAsync($"{Api}/cancel-quote?nodeId={quote.Id}");
        Assert.Null((await GetNodeAsync(quote.Children.Single().Id)).QuoteFromTemplateId);
        Assert.False(sops.Quotes.ContainsKey(quote.Id));
        Assert.Contains("根节点无法复制或引用", await F.ErrorAsync(403, HttpMethod.Post, $"{Api}/copy-by-node?nodeId={pump.TreeId}"));
    }

    [Fact] // 28
    public async Task Sync_adds_the_source_template_nodes_that_the_template_lacks()
    {
        var source = (await NewModelAsync()).TreeId;
        var s1 = await F.AddTemplateNodeAsync(source, "s1");
        var s1a = await F.AddTemplateNodeAsync(s1.Id, "s1a");
        var target = (await NewModelAsync()).TreeId;
        var url = $"{Api}/sync-from-template?topTreeId={target}&sourceTopTreeId={source}";
        Assert.Equal(new[] { s1.Id, s1a.Id }, (await F.PostAsync<List<ProductTemplateTreeDto>>(url)).Select(x => x.FromTemplateId!.Value));
        Assert.Empty(await F.PostAsync<List<ProductTemplateTreeDto>>(url));
        Assert.Equal("s1a", (await GetSubtreeAsync(target)).Children.Single().Children.Single().NodeName);
    }
}
