// Stand-in for the maker's Jalrinix.AbpExtensions.Core.EntityExtensions (not served): names an entity for the
// modules that keep data against it (work instructions, failure modes).
using System;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpExtensions.Core.EntityExtensions;

public enum EntityType
{
    ProductTemplateTree
}

public class EntityTypeDto
{
    public Guid EntityId { get; set; }

    public string EntityTypeName { get; set; }
}

public class EntityTypeHelper : ITransientDependency
{
    public EntityTypeDto GetEntityTypeDto(EntityType entityType, Guid entityId)
    {
        return new EntityTypeDto { EntityId = entityId, EntityTypeName = entityType.ToString() };
    }
}
