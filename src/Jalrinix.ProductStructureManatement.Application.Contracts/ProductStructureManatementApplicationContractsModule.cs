using Volo.Abp.Modularity;

namespace Jalrinix.ProductStructureManatement;

/// <summary>Contracts of the application layer: DTOs, service interfaces and permission names.</summary>
public class ProductStructureManatementApplicationContractsModule : AbpModule
{
}
