/*
 * Seeds the default node level. RunAsync inserts the 系统 level, with sort 1 and SOP upkeep off, for
 * the given tenant unless a level of that name is found, so a second run adds nothing.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTreeNodeLevelDataSeeder
{
    /// <summary>Adds the default levels that the tenant lacks.</summary>
    Task RunAsync(Guid? tenantId);
}

public class ProductTreeNodeLevelDataSeeder : IProductTreeNodeLevelDataSeeder, ITransientDependency
{
    /// <summary>The level that a new product's root node takes.</summary>
    public const string SystemLevelName = "系统";

    private readonly IProductTreeNodeLevelRepository _productTreeNodeLevelRepository;
    private readonly IGuidGenerator _guidGenerator;

    public ProductTreeNodeLevelDataSeeder(IProductTreeNodeLevelRepository productTreeNodeLevelRepository,
        IGuidGenerator guidGenerator)
    {
        _productTreeNodeLevelRepository = productTreeNodeLevelRepository;
        _guidGenerator = guidGenerator;
    }

    public async Task RunAsync(Guid? tenantId)
    {
        // The lookup passes only the name; tenantId is used only to stamp the new row.
        if (await _productTreeNodeLevelRepository.FindByNameAsync(SystemLevelName) == null)
        {
            // The true argument makes the ABP repository save at once, before RunAsync returns.
            await _productTreeNodeLevelRepository.InsertAsync(
                new ProductTreeNodeLevel(_guidGenerator.Create(), SystemLevelName, false, 1, tenantId), true);
        }
    }
}
