using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A named level that tree nodes sit at, such as 系统.</summary>
public class ProductTreeNodeLevel : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; protected set; }

    /// <summary>Whether work instructions (SOP) may be kept at this level.</summary>
    public bool IsCanMaintainedSop { get; protected set; }

    public int Sort { get; set; }

    protected ProductTreeNodeLevel()
    {
    }

    public ProductTreeNodeLevel(Guid id, string name, bool isCanMaintainedSop, int sort, Guid? tenantId) : base(id)
    {
        Name = name;
        IsCanMaintainedSop = isCanMaintainedSop;
        Sort = sort;
        TenantId = tenantId;
    }

    public void SetName(string name)
    {
        Name = name;
    }

    public void SetIsCanMaintainedSop(bool isCanMaintainedSop)
    {
        IsCanMaintainedSop = isCanMaintainedSop;
    }
}
