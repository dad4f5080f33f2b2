using Jalrinix.ProductStructureManatement.EntityFrameworkCore;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Jalrinix.ProductStructureManatement;

/// <summary>The HTTP back end: the application module on the EF Core data layer, its services served over HTTP.</summary>
[DependsOn(
    typeof(ProductStructureManatementApplicationModule),
    typeof(ProductStructureManatementEntityFrameworkCoreModule)
    )]
public class ProductStructureManatementHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpHttpApi(typeof(ProductStructureManatementApplicationModule).Assembly);
    }
}
