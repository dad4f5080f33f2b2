using System;
using System.Linq;
using Jalrinix.Abp.Trees;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>
/// What a node of an instance tree (<see cref="ProductTree"/>) and of a template tree
/// (<see cref="ProductTemplateTree"/>) have in common.
/// </summary>
public abstract class ProductTreeNodeBase<TEntity> : TreeEntity<TEntity>, IMultiTenant
    where TEntity : ProductTreeNodeBase<TEntity>
{
    private const string ProductIdPropertyName = "ProductId";

    public Guid? TenantId { get; protected set; }
    public string DisplayName { get; set; }
    public string NodeName { get; set; }
    public string NodeLevel { get; protected set; }
    public Guid? NodeLevelId { get; protected set; }
    public string SystemType { get; set; }
    public string PositionNumber { get; set; }
    public int SortNum { get; set; }
    public string Function { get; set; }
    public string Profession { get; set; }
    public string RMS { get; set; }
    public double FailureRate { get; set; }

    /// <summary>The business a node serves; a tree can be read for one business type.</summary>
    public string BusinessType { get; set; }

    public Guid? DeviceModelId { get; protected set; }
    public string DeviceModelName { get; protected set; }

    /// <summary>The template node that this node was made from.</summary>
    public Guid? FromTemplateId { get; protected set; }

    public bool IsEnabled { get; protected set; } = true;

    protected ProductTreeNodeBase()
    {
    }

    protected ProductTreeNodeBase(Guid id, string displayName, string systemType, string nodeName, string positionNumber,
        Guid? parentId, int sortNum, string function, string profession, string rms, double failureRate, Guid? tenantId)
        : base(id, parentId)
    {
        DisplayName = displayName;
        SystemType = systemType;
        NodeName = nodeName;
        PositionNumber = positionNumber;
        SortNum = sortNum;
        Function = function;
        Profession = profession;
        RMS = rms;
        FailureRate = failureRate;
        TenantId = tenantId;
    }

    public void SetNodeLevel(string nodeLevel, Guid? nodeLevelId)
    {
        NodeLevel = nodeLevel;
        NodeLevelId = nodeLevelId;
    }

    public void SetDeviceModel(Guid? deviceModelId, string deviceModelName)
    {
        DeviceModelId = deviceModelId;
        DeviceModelName = deviceModelName;
    }

    public void SetFromTemplateId(Guid? fromTemplateId)
    {
        FromTemplateId = fromTemplateId;
    }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>The product whose root this node is; kept in the extra properties.</summary>
    public Guid? GetProductId()
    {
        return ExtraProperties.TryGetValue(ProductIdPropertyName, out var value) && value != null
            ? Guid.Parse(value.ToString()!)
            : null;
    }

    public void SetProductId(Guid productId)
    {
        ExtraProperties[ProductIdPropertyName] = productId.ToString();
    }

    /// <summary>Orders the loaded children, at every depth, by <see cref="SortNum"/>.</summary>
    public void Sort()
    {
        Children = Children.OrderBy(x => x.SortNum).ToList();
        foreach (var child in Children)
        {
            child.Sort();
        }
    }

    /// <summary>Copies the template node's fields that both kinds of node have.</summary>
    protected void CopyFrom<TTemplate>(ProductTreeNodeBase<TTemplate> template) where TTemplate : ProductTreeNodeBase<TTemplate>
    {
        SetNodeLevel(template.NodeLevel, template.NodeLevelId);
        SetDeviceModel(template.DeviceModelId, template.DeviceModelName);
        SetFromTemplateId(template.Id);
        BusinessType = template.BusinessType;
        IsEnabled = template.IsEnabled;
    }
}
