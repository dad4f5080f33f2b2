/*
 * Shapes tree nodes for instance and template trees alike. The edit base holds the fields a client
 * sets, and the generic read base adds fields the server fills. The read base types Children and
 * ChildObjectTree by the concrete DTO, so ProductTreeDto nests ProductTreeDto and
 * ProductTemplateTreeDto nests ProductTemplateTreeDto. Instance DTOs carry device fields and
 * template DTOs carry quote fields.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

/// <summary>The fields of a tree node that a client sets, on instance and template trees alike.</summary>
public abstract class ProductTreeNodeEditDtoBase
{
    public Guid? ParentId { get; set; }
    public string DisplayName { get; set; }
    public string NodeName { get; set; }
    public string Function { get; set; }
    public string NodeLevel { get; set; }
    public Guid? NodeLevelId { get; set; }
    public string PositionNumber { get; set; }
    public double FailureRate { get; set; }
    public string Profession { get; set; }
    public int SortNum { get; set; }
    public string RMS { get; set; }
    public string SystemType { get; set; }
    public string BusinessType { get; set; }
}

/// <summary>A tree node as the services return it, with its loaded children.</summary>
public abstract class ProductTreeNodeDtoBase<TDto> : ProductTreeNodeEditDtoBase
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public int Level { get; set; }
    public Guid? DeviceModelId { get; set; }
    public string DeviceModelName { get; set; }
    public Guid? FromTemplateId { get; set; }
    public bool IsEnabled { get; set; }

    /// <summary>The product whose root this node is.</summary>
    public Guid? ProductId { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a node without loaded children still gives a
    /// usable collection.
    /// </summary>
    public List<TDto> Children { get; set; } = new();

    /// <summary>The tree of the device or device model bound on this node, where the service attaches it.</summary>
    public TDto ChildObjectTree { get; set; }

    public List<ProductOptionalModelDto> OptionalModels { get; set; } = new();
}

public class ProductTreeUpdateDto : ProductTreeNodeEditDtoBase
{
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
}

/// <summary>
/// Takes every update field plus the product and template links, which only creation sets.
/// </summary>
public class ProductTreeCreateDto : ProductTreeUpdateDto
{
    public Guid? ProductId { get; set; }
    public Guid? FromTemplateId { get; set; }
}

public class ProductTreeDto : ProductTreeNodeDtoBase<ProductTreeDto>
{
    public Guid? DeviceId { get; set; }
    public string DeviceCode { get; set; }
    public string DeviceName { get; set; }
    public List<LinkedTreeDto> LinkedChildren { get; set; } = new();
}

public class ProductTemplateTreeUpdateDto : ProductTreeNodeEditDtoBase
{
}

/// <summary>
/// Extends the edit base directly, not ProductTemplateTreeUpdateDto, and adds the device model and
/// product that only a new template node gets.
/// </summary>
public class ProductTemplateTreeCreateDto : ProductTreeNodeEditDtoBase
{
    public Guid? DeviceModelId { get; set; }
    public string DeviceModelName { get; set; }
    public Guid? ProductId { get; set; }
}

public class ProductTemplateTreeDto : ProductTreeNodeDtoBase<ProductTemplateTreeDto>
{
    public Guid? QuoteFromTemplateId { get; set; }
    public string QuoteFromTemplateName { get; set; }
    public List<LinkedTemplateTreeDto> LinkedChildren { get; set; } = new();
}

/// <summary>
/// One link row: TreeId is the node that the link hangs under and ChildId is the top-level tree
/// linked in, the same shape as the LinkedTree entity.
/// </summary>
public class LinkedTreeDto
{
    public Guid TreeId { get; set; }
    public Guid ChildId { get; set; }
}

/// <summary>
/// Adds no fields; it is a separate type so that template read DTOs list their links with their own
/// type.
/// </summary>
public class LinkedTemplateTreeDto : LinkedTreeDto
{
}

/// <summary>
/// Paging only: beyond the skip and max-result counts of PagedResultRequestDto, it has no filter.
/// </summary>
public class GetProductTreeRequestDto : PagedResultRequestDto
{
}

public class ProductTemplateTreeRequestDto : PagedResultRequestDto
{
}
