/*
 * Wires the data layer in after the domain and ABP EF Core modules. Each context instance gets
 * options built from the resolving provider's configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.ProductStructureManatement.EntityFrameworkCore;

/// <summary>The data layer on SQLite (connection string "Default"); the schema is made at start.</summary>
[DependsOn(
    typeof(ProductStructureManatementDomainModule),
    typeof(AbpEntityFrameworkCoreModule)
    )]
public class ProductStructureManatementEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDbContext<ProductStructureManatementDbContext>((provider, options) =>
            options.UseSqlite(provider.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        // The context is scoped, so it is taken from a scope made here and disposed when the
        // method ends. EnsureCreated builds tables only when the database is missing and leaves an
        // existing one unchanged, even after the model changes.
        using var scope = context.ServiceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<ProductStructureManatementDbContext>().Database.EnsureCreated();
    }
}
