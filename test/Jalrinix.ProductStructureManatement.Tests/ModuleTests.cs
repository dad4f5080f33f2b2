using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Jalrinix.ProductStructureManatement.Samples;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrinix.ProductStructureManatement;

[Collection("host")]
public class ModuleTests
{
    private readonly HostFixture F;

    public ModuleTests(HostFixture fixture) => F = fixture;

    [Fact] // 34
    public async Task Module_starts_with_validated_mappings_and_serves_in_process_callers()
    {
        using var scope = F.Services.CreateScope();
        var levels = scope.ServiceProvider.GetRequiredService<IProductTreeNodeLevelAppService>();
        var level = await levels.CreateAsync(new ProductTreeNodeLevelCreateDto { Name = "Line", Sort = 2 });
        Assert.Equal(("Line", 2), (level.Name, level.Sort));
    }

    [Fact] // 31
    public async Task Sample_answers_anyone_and_authorized_needs_sign_in()
    {
        Assert.Equal(42, (await F.CallAsync<SampleDto>(HttpMethod.Get, "sample", user: null)).Value);
        await F.ErrorAsync(401, HttpMethod.Get, "sample/authorized", user: null);
        Assert.Equal(42, (await F.CallAsync<SampleDto>(HttpMethod.Get, "sample/authorized", user: "reader")).Value);
    }

    [Fact] // 32
    public async Task Writes_need_their_permission()
    {
        var product = await F.CreateProductAsync("Guarded", ProductType.Device, Guid.NewGuid());
        await F.ErrorAsync(401, HttpMethod.Get, "products", user: null);
        await F.ErrorAsync(401, HttpMethod.Get, "products", user: "nobody");
        await F.CallAsync<object>(HttpMethod.Get, "products", user: "reader");
        var create = new ProductCreateDto { ProductName = "X", DataType = ProductType.ProductionLine };
        Assert.Contains("Products.Create", await F.ErrorAsync(403, HttpMethod.Post, "products", create, "reader"));
        await F.ErrorAsync(403, HttpMethod.Delete, "product-tree/product-spare-part", user: "reader");
        foreach (var url in new[] { "products/derive-instance", "product-template-tree/cancel-quote", "product-template-tree/re-order", "product-template-tree/sync-from-template" })
            await F.ErrorAsync(403, HttpMethod.Post, url, new { }, "reader");
        await F.ErrorAsync(403, HttpMethod.Delete, $"product-template-tree/{product.TreeId}", user: "reader");
        await F.ErrorAsync(403, HttpMethod.Put, $"product-tree/{product.TreeId}", new ProductTreeUpdateDto(), "reader");
        await F.ErrorAsync(403, HttpMethod.Delete, $"products/{product.Id}", user: "reader");
        await F.ErrorAsync(403, HttpMethod.Post, $"product-tree/enable?treeId={product.TreeId}", user: "reader");
        await F.ErrorAsync(401, HttpMethod.Post, $"product-tree/enable?treeId={product.TreeId}", user: null);
    }

    [Fact] // 33
    public async Task Each_audited_call_writes_one_entry()
    {
        int before;
        lock (F.AuditEntries) before = F.AuditEntries.Count;
        var product = await F.CreateProductAsync("Audited", ProductType.ProductionLineTemplate);
        await F.CallAsync<object>(HttpMethod.Put, $"product-template-tree/{product.TreeId}", new ProductTemplateTreeUpdateDto { NodeName = "A" });
        await F.AddTemplateNodeAsync(product.TreeId, "child");
        await F.ErrorAsync(403, HttpMethod.Delete, $"product-template-tree/{product.TreeId}");
        lock (F.AuditEntries)
            Assert.Equal(new[] { "模型结构树 创建 ok", "模型结构树 更新 ok", "模型结构树 创建 ok", "模型结构树 删除 failed" },
                F.AuditEntries.Skip(before));
    }
}
