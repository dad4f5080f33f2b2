using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

public class ProductsDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public Guid TreeId { get; set; }
    public ProductType DataType { get; set; }
    public Guid? DataId { get; set; }
    public Guid? FromTemplateId { get; set; }
    public int ChildCount { get; set; }

    /// <summary>Not filled by mapping; left for a caller that builds it.</summary>
    public ProductTreeDto Tree { get; set; }
}

public class ProductCreateDto
{
    public string ProductName { get; set; }
    public ProductType DataType { get; set; }

    /// <summary>The device model or device; required for those two types.</summary>
    public Guid? DataId { get; set; }
}

public class ProductUpdateDto : ProductCreateDto
{
    public Guid TreeId { get; set; }
}

public class GetProductRequestDto : PagedResultRequestDto
{
    public ProductType? DataType { get; set; }

    /// <summary>Part of the product name.</summary>
    public string Filter { get; set; }

    public Guid? FromTemplateId { get; set; }
}

public class DeriveProductDto
{
    /// <summary>The template product.</summary>
    public Guid ProductId { get; set; }

    /// <summary>How many instances to derive.</summary>
    public int Count { get; set; }

    public Guid? DeviceId { get; set; }
    public string DeviceCode { get; set; }
    public string DeviceName { get; set; }
}
