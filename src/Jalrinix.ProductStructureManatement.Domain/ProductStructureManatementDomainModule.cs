using Volo.Abp.Modularity;

namespace Jalrinix.ProductStructureManatement;

/// <summary>
/// Domain layer of product structures: entities, repository contracts, managers and the node-level seeder,
/// registered by convention.
/// </summary>
public class ProductStructureManatementDomainModule : AbpModule
{
}
