/*
 * Declares the module's four application services. Each is a standard ABP CRUD service over Guid
 * keys with its own read, list-request, create and update DTOs. Only the template tree service
 * adds a member, a spare-part query by device model or by node.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>Products: each with the root of its instance or template tree.</summary>
public interface IProductsAppService
    : ICrudAppService<ProductsDto, Guid, GetProductRequestDto, ProductCreateDto, ProductUpdateDto>
{
}

/// <summary>Instance trees.</summary>
public interface IProductTreeAppService
    : ICrudAppService<ProductTreeDto, Guid, GetProductTreeRequestDto, ProductTreeCreateDto, ProductTreeUpdateDto>
{
}

/// <summary>Template trees.</summary>
public interface IProductTemplateTreeAppService
    : ICrudAppService<ProductTemplateTreeDto, Guid, ProductTemplateTreeRequestDto, ProductTemplateTreeCreateDto, ProductTemplateTreeUpdateDto>
{
    /// <summary>
    /// Returns a ListResultDto, not a paged result, so every matching part comes back in one
    /// response.
    /// </summary>
    Task<ListResultDto<ProductTemplateSparePartDto>> GetProductTemplateSparePartsAsync(GetProductTemplateSparePartsDto input);
}

/// <summary>The levels that tree nodes sit at.</summary>
public interface IProductTreeNodeLevelAppService
    : ICrudAppService<ProductTreeNodeLevelDto, Guid, ProductTreeNodeLevelRequestDto, ProductTreeNodeLevelCreateDto, ProductTreeNodeLevelUpdateDto>
{
}
