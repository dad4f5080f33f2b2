using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>The catalogue details that a spare part record keeps.</summary>
public abstract class SparePartBase : Entity<Guid>
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Specification { get; set; }
    public string Unit { get; set; }
    public string Factory { get; set; }
    public string Supplier { get; set; }
    public string Category { get; set; }

    protected SparePartBase()
    {
    }

    protected SparePartBase(Guid id) : base(id)
    {
    }
}

/// <summary>A spare part from the catalogue used on an instance node.</summary>
public class ProductSparePart : SparePartBase
{
    /// <summary>The device.</summary>
    public Guid? EntityId { get; set; }
    public Guid ProductTreeId { get; set; }
    public Guid SparePartId { get; set; }
    public int? Num { get; set; }

    public ProductSparePart()
    {
    }

    public ProductSparePart(Guid id, Guid? entityId, Guid productTreeId, Guid sparePartId, string name, string code,
        string specification, string unit, string factory, string supplier, string category, int? num) : base(id)
    {
        EntityId = entityId;
        ProductTreeId = productTreeId;
        SparePartId = sparePartId;
        Name = name;
        Code = code;
        Specification = specification;
        Unit = unit;
        Factory = factory;
        Supplier = supplier;
        Category = category;
        Num = num;
    }
}

/// <summary>A spare part that a template node calls for.</summary>
public class ProductTemplateSparePart : SparePartBase
{
    /// <summary>The device model.</summary>
    public Guid? EntityId { get; set; }
    public Guid ProductTemplateTreeId { get; set; }

    /// <summary>The node of another template that the part came from.</summary>
    public Guid? SourceTemplateTreeId { get; set; }
}
