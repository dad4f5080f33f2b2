using System;
using System.Collections.Generic;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

/// <summary>The catalogue details of a spare part.</summary>
public abstract class SparePartDtoBase
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Specification { get; set; }
    public string Unit { get; set; }
    public string Factory { get; set; }
    public string Supplier { get; set; }
    public string Category { get; set; }
}

public class ProductSparePartCreateDto : SparePartDtoBase
{
    public Guid SparePartId { get; set; }
    public int? Num { get; set; }
}

public class ProductSparePartDto : ProductSparePartCreateDto
{
    public Guid Id { get; set; }
    public Guid ProductTreeId { get; set; }
    public string ProductTreeName { get; set; }
}

public class ProductSparePartsCreateDto
{
    public Guid? DeviceId { get; set; }

    /// <summary>The node; when null, the first node of the device.</summary>
    public Guid? ProductTreeId { get; set; }

    /// <summary>Catalogue product ids: the node's new set.</summary>
    public List<Guid> SparePartIds { get; set; } = new();
}

public class GetProductSparePartsDto
{
    public Guid? DeviceId { get; set; }

    /// <summary>When given, that node's parts alone (the whole tree's for a root).</summary>
    public Guid? ProductTreeId { get; set; }
}

public class ProductTemplateSparePartCreateDto : SparePartDtoBase
{
}

public class ProductTemplateSparePartUpdateDto : SparePartDtoBase
{
    public Guid Id { get; set; }
    public Guid ProductTemplateTreeId { get; set; }
    public Guid? DeviceModelId { get; set; }
}

public class ProductTemplateSparePartDto : SparePartDtoBase
{
    public Guid Id { get; set; }
    public Guid? EntityId { get; set; }
    public Guid ProductTemplateTreeId { get; set; }
    public string ProductTemplateTreeName { get; set; }
    public Guid? SourceTemplateTreeId { get; set; }
}

public class ProductTemplateSparePartsCreateDto
{
    public Guid? DeviceModelId { get; set; }

    /// <summary>The node; when null, the first node of the device model.</summary>
    public Guid? ProductTemplateTreeId { get; set; }

    public List<ProductTemplateSparePartCreateDto> ProductTemplateSpareParts { get; set; } = new();
}

public class GetProductTemplateSparePartsDto
{
    public Guid? DeviceModelId { get; set; }

    /// <summary>When given, that node's parts alone (the whole tree's for a root).</summary>
    public Guid? ProductTemplateTreeId { get; set; }
}
