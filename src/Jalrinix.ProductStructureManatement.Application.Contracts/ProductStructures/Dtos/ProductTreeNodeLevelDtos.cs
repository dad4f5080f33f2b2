/*
 * Node-level DTOs: create and update share a name and a sort value, and the read form adds the id
 * and the IsCanMaintainedSop flag, which a client can't set.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

public class ProductTreeNodeLevelCreateDto
{
    public string Name { get; set; }
    public int Sort { get; set; }
}

public class ProductTreeNodeLevelUpdateDto : ProductTreeNodeLevelCreateDto
{
}

public class ProductTreeNodeLevelDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public int Sort { get; set; }
    public bool IsCanMaintainedSop { get; set; }
}

public class ProductTreeNodeLevelRequestDto : PagedResultRequestDto
{
}
