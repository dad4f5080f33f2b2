using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A model that may go with an instance node.</summary>
public class ProductOptionalModel : Entity<Guid>
{
    public Guid TreeId { get; set; }
    public Guid ModelId { get; set; }
    public string ModelName { get; set; }
}

/// <summary>A model that may go with a template node.</summary>
public class ProductTemplateOptionalModel : Entity<Guid>
{
    public Guid TreeId { get; set; }
    public Guid ModelId { get; set; }
    public string ModelName { get; set; }

    /// <summary>The node of another template that the model came from; null for the node's own models.</summary>
    public Guid? SourceTemplateTreeId { get; set; }
}
