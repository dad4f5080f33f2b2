using System;
using System.Collections.Generic;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

public class ProductOptionalModelCreateDto
{
    /// <summary>The node.</summary>
    public Guid TreeId { get; set; }

    public Guid ModelId { get; set; }
    public string ModelName { get; set; }
}

public class ProductOptionalModelDto : ProductOptionalModelCreateDto
{
    public Guid Id { get; set; }

    /// <summary>On template nodes: the node of another template that the model came from.</summary>
    public Guid? SourceTemplateTreeId { get; set; }
}

public class ProductOptionalModelsCreateDto
{
    /// <summary>The node's new set; the first item's TreeId names the node.</summary>
    public List<ProductOptionalModelCreateDto> ProductOptionalModels { get; set; } = new();
}

public class RemoveProductOptionalModelDto
{
    public Guid TreeId { get; set; }
    public Guid ModelId { get; set; }
}
