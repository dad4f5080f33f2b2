/*
 * Sets up the AutoMapper maps for product trees, template trees, products, optional models and
 * spare parts. Maps from entities to DTOs mostly copy members by name. Maps from create and update
 * DTOs to entities leave out identity, tenant, concurrency, audit, extra-property and tree-shape
 * members (parent, children, code, level, child count). Those members keep whatever value the
 * target entity already has, so other code must set them.
 */
using Jalrinix.ProductStructureManatement.ProductStructures;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using AutoMapper;
using Volo.Abp.AutoMapper;

namespace Jalrinix.ProductStructureManatement;

/// <summary>
/// ABP picks up this AutoMapper profile, and its constructor registers every map once at startup.
/// </summary>
public class ProductStructureManatementApplicationAutoMapperProfile : Profile
{
    public ProductStructureManatementApplicationAutoMapperProfile()
    {

        // Matching members are copied by name; there is no custom rule.
        CreateMap<ProductTreeNodeLevel, ProductTreeNodeLevelDto>();
        //产品结构
        CreateMap<LinkedTree, LinkedTreeDto>();
        CreateMap<LinkedTemplateTree, LinkedTemplateTreeDto>();
        // ProductId is not a stored member but is computed by calling GetProductId on the source.
        // ChildObjectTree is left unset, so a caller that needs it must fill it after mapping.
        CreateMap<ProductTemplateTree, ProductTemplateTreeDto>()
            .ForMember(s => s.ProductId, d => d.MapFrom(x => x.GetProductId())).Ignore(x => x.ChildObjectTree);
        // The create map also ignores the origin members FromTemplateId, QuoteFromTemplateId and
        // QuoteFromTemplateName, but it still copies DeviceModelId and DeviceModelName from the
        // DTO.
        CreateMap<ProductTemplateTreeCreateDto, ProductTemplateTree>().IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Code)
            .Ignore(x => x.Level)
            .Ignore(x => x.LinkedChildren)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.OptionalModels)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.SpareParts)
            .Ignore(x => x.FromTemplateId)
            .Ignore(x => x.IsEnabled)
            .Ignore(x => x.QuoteFromTemplateId)
            .Ignore(x => x.QuoteFromTemplateName);
        // Unlike the create map, this map ignores DeviceModelId and DeviceModelName, so an update
        // cannot change the device model of a template node.
        CreateMap<ProductTemplateTreeUpdateDto, ProductTemplateTree>().IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Code)
            .Ignore(x => x.Level)
            .Ignore(x => x.LinkedChildren)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.OptionalModels)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.DeviceModelId)
            .Ignore(x => x.DeviceModelName)
            .Ignore(x => x.SpareParts)
             .Ignore(x => x.FromTemplateId)
            .Ignore(x => x.IsEnabled)
            .Ignore(x => x.QuoteFromTemplateId)
            .Ignore(x => x.QuoteFromTemplateName);

        // This uses the same ProductId rule as the template tree map: the value comes from
        // GetProductId and ChildObjectTree is skipped.
        CreateMap<ProductTree, ProductTreeDto>().Ignore(x => x.ChildObjectTree).ForMember(s => s.ProductId, d => d.MapFrom(x => x.GetProductId()));
        // FromTemplateId is not ignored here, so a create copies it from the DTO. The device
        // members are ignored and stay unset by the map.
        CreateMap<ProductTreeCreateDto, ProductTree>().IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Code)
            .Ignore(x => x.Level)
            .Ignore(x => x.OptionalModels)
            .Ignore(x => x.LinkedChildren)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.DeviceCode)
            .Ignore(x => x.DeviceModelId)
            .Ignore(x => x.DeviceModelName)
            .Ignore(x => x.IsEnabled)
            .Ignore(x => x.SpareParts);
        // This map adds FromTemplateId to the ignored members, so an update keeps a node's link to
        // its template.
        CreateMap<ProductTreeUpdateDto, ProductTree>().IgnoreFullAuditedObjectProperties()
             .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Code)
            .Ignore(x => x.Level)
            .Ignore(x => x.OptionalModels)
            .Ignore(x => x.LinkedChildren)
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.FromTemplateId)
            .Ignore(x => x.DeviceCode)
            .Ignore(x => x.DeviceModelId)
            .Ignore(x => x.DeviceModelName)
            .Ignore(x => x.IsEnabled)
            .Ignore(x => x.SpareParts);

        //产品数据
        CreateMap<Product, ProductsDto>().Ignore(x => x.Tree);
        // The update keeps the product's identity, template origin, base product and child count.
        CreateMap<ProductUpdateDto, Product>().Ignore(x => x.Id).Ignore(x => x.TenantId)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.FromTemplateId)
            .Ignore(x => x.BaseProduct)
            .Ignore(x => x.ChildCount);
        //备件库
        CreateMap<ProductOptionalModelCreateDto, ProductOptionalModel>().Ignore(x => x.Id);
        // A single create DTO feeds two entity types. The template variant also leaves
        // SourceTemplateTreeId unset.
        CreateMap<ProductOptionalModelCreateDto, ProductTemplateOptionalModel>().Ignore(x => x.Id).Ignore(x => x.SourceTemplateTreeId);
        // The DTO's SourceTemplateTreeId stays unset for product models but is copied by name from
        // template models on the next line.
        CreateMap<ProductOptionalModel, ProductOptionalModelDto>().Ignore(x => x.SourceTemplateTreeId);
        CreateMap<ProductTemplateOptionalModel, ProductOptionalModelDto>();

        // The owning tree node and EntityId are not taken from the DTO, so the caller must assign
        // them.
        CreateMap<ProductSparePartCreateDto, ProductSparePart>().Ignore(x => x.ProductTreeId).Ignore(x => x.EntityId).Ignore(x => x.Id);
        // ProductTemplateTreeName is not filled by this map.
        CreateMap<ProductTemplateSparePart, ProductTemplateSparePartDto>().Ignore(x=>x.ProductTemplateTreeName);
        CreateMap<ProductTemplateSparePartCreateDto, ProductTemplateSparePart>().Ignore(x => x.ProductTemplateTreeId).Ignore(x => x.EntityId).Ignore(x => x.Id).Ignore(x => x.SourceTemplateTreeId);
        // Unlike the create map, ProductTemplateTreeId is not ignored here, so it is copied by
        // name.
        CreateMap<ProductTemplateSparePartUpdateDto, ProductTemplateSparePart>().Ignore(x => x.EntityId).Ignore(x => x.Id).Ignore(x => x.SourceTemplateTreeId);




    }
}
