/*
 * Base class for this module's application services: its constructor points localization at the
 * module's resource type and object mapping at the mappings registered under this module.
 */
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.Localization;
using Volo.Abp.Application.Services;

namespace Jalrinix.ProductStructureManatement;

/* Inherit your application services from this class.
 */
public abstract class ProductStructureManatementAppService : ApplicationService
{
    protected ProductStructureManatementAppService()
    {
        LocalizationResource = typeof(ProductStructureManatementResource);
        ObjectMapperContext = typeof(ProductStructureManatementApplicationModule);
    }
}
