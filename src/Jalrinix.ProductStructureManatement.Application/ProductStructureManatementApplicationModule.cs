/*
 * Registers the application layer as an ABP module. It depends on the domain and contracts
 * modules, AutoMapper, background jobs and the audit-log core module. It registers an
 * AutoMapper-backed object mapper for this module and loads this assembly's mapping profiles.
 * After every module has configured its services, it applies this module's audit-log
 * post-configuration.
 */
using Jalrinix.ProductStructureManatement.ProductStructures;
using Microsoft.Extensions.DependencyInjection;
using Jalrinix.AuditLog.Core;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Modularity;

namespace Jalrinix.ProductStructureManatement;

[DependsOn(
    typeof(ProductStructureManatementDomainModule),
    typeof(ProductStructureManatementApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(HdAuditLogCoreModule),
    typeof(AbpBackgroundJobsModule)
    )]
public class ProductStructureManatementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<ProductStructureManatementApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // With validate set to true, AutoMapper checks each profile's configuration, so a
            // destination member with no mapping is reported at startup rather than at the first
            // mapping call.
            options.AddMaps<ProductStructureManatementApplicationModule>(validate: true);
        });
    }
    
    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        context.PostConfigureAuditLog<ProductStructureManatementApplicationModule>();
    }
}
