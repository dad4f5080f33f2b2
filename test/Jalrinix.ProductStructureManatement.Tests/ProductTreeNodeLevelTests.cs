/*
 * Exercises the product-tree-node-level HTTP endpoints through the shared host fixture: create,
 * update, read, paged and unpaged listing, delete, the duplicate-name refusals, the seeding
 * endpoint and the per-level SOP flag. Wherever a request must fail, ErrorAsync receives the
 * expected status code and its result is compared to the expected message.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Xunit;

namespace Jalrinix.ProductStructureManatement;

/// <summary>
/// xUnit gives every class in the "host" collection the same fixture instance and does not run
/// these classes in parallel with each other.
/// </summary>
[Collection("host")]
public class ProductTreeNodeLevelTests
{
    private const string Api = "product-tree-node-level";
    private readonly HostFixture F;

    public ProductTreeNodeLevelTests(HostFixture fixture) => F = fixture;

    [Fact] // 29
    public async Task Levels_are_created_with_unique_names_updated_read_listed_and_deleted()
    {
        var level = await F.PostAsync<ProductTreeNodeLevelDto>(Api, new ProductTreeNodeLevelCreateDto { Name = "Part", Sort = 3 });
        var other = await F.PostAsync<ProductTreeNodeLevelDto>(Api, new ProductTreeNodeLevelCreateDto { Name = "Unit", Sort = 4 });
        // Creating the name Part a second time must be refused with 403 and this exact message,
        // even though no Sort is given.
        Assert.Equal("名称不能重复", await F.ErrorAsync(403, HttpMethod.Post, Api, new ProductTreeNodeLevelCreateDto { Name = "Part" }));
        await F.CallAsync<object>(HttpMethod.Put, $"{Api}/{level.Id}", new ProductTreeNodeLevelUpdateDto { Name = "Part", Sort = 5 });
        await F.CallAsync<object>(HttpMethod.Put, $"{Api}/{other.Id}", new ProductTreeNodeLevelUpdateDto { Name = "Module", Sort = 6 });
        // Update uses a different message than create. Updating level while it keeps its own name
        // Part succeeded just before, so only a name held by another level clashes.
        Assert.Equal("Part名称已经存在", await F.ErrorAsync(403, HttpMethod.Put, $"{Api}/{other.Id}", new ProductTreeNodeLevelUpdateDto { Name = "Part" }));
        // The level is read back and its name and sort are compared as one tuple against the
        // values from the update, Part and 5.
        Assert.Equal(("Part", 5), ((await F.GetAsync<ProductTreeNodeLevelDto>($"{Api}/{level.Id}")).Name, (await F.GetAsync<ProductTreeNodeLevelDto>($"{Api}/{level.Id}")).Sort));
        Assert.Contains((await F.GetAsync<PagedResultDto<ProductTreeNodeLevelDto>>($"{Api}?MaxResultCount=100")).Items, x => x.Name == "Module");
        // The unpaged all endpoint must return the updated Sort, 6, and not the original 4.
        Assert.Contains((await F.GetAsync<ListResultDto<ProductTreeNodeLevelDto>>($"{Api}/all")).Items, x => x.Name == "Module" && x.Sort == 6);
        await F.CallAsync<object>(HttpMethod.Delete, $"{Api}/{other.Id}");
        // After delete, a GET by id must answer 404.
        await F.ErrorAsync(404, HttpMethod.Get, $"{Api}/{other.Id}");
    }

    [Fact] // 30
    public async Task Seeding_adds_the_default_level_once_and_sop_maintenance_is_set_per_level()
    {
        await F.PostAsync($"{Api}/init");
        // Seeding runs twice, so the Single below fails if the default level was added more than
        // once.
        await F.PostAsync($"{Api}/init");
        var system = (await F.GetAsync<ListResultDto<ProductTreeNodeLevelDto>>($"{Api}/all")).Items.Single(x => x.Name == "系统");
        // The flag is sent as a query parameter with no body. Both the returned DTO and a fresh
        // GET must show it set.
        var updated = await F.CallAsync<ProductTreeNodeLevelDto>(HttpMethod.Put, $"{Api}/{system.Id}/is-can-maintained-sop?isCanMaintainedSop=true");
        Assert.True(updated.IsCanMaintainedSop && (await F.GetAsync<ProductTreeNodeLevelDto>($"{Api}/{system.Id}")).IsCanMaintainedSop);
    }
}
