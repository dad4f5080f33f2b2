using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A product: a device model, device, production-line template or production line, with its tree's root.</summary>
public class Product : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string ProductName { get; set; }

    /// <summary>The root node of the product's tree.</summary>
    public Guid TreeId { get; set; }

    public ProductType DataType { get; set; }

    /// <summary>The device model or device that the product describes.</summary>
    public Guid? DataId { get; set; }

    /// <summary>The template product that this instance was derived from.</summary>
    public Guid? FromTemplateId { get; protected set; }

    public Guid? BaseProduct { get; protected set; }

    /// <summary>How many instances were derived from this template product.</summary>
    public int ChildCount { get; internal set; }

    protected Product()
    {
    }

    public Product(Guid id, string productName, Guid treeId, ProductType dataType, Guid? dataId, Guid? tenantId,
        Guid? fromTemplateId = null) : base(id)
    {
        ProductName = productName;
        TreeId = treeId;
        DataType = dataType;
        DataId = dataId;
        TenantId = tenantId;
        FromTemplateId = fromTemplateId;
    }
}
