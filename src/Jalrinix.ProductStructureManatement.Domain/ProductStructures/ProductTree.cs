/*
 * An instance-tree node: the base node fields plus the device bound to it, with owned lists of
 * optional models, spare parts and links to other top-level trees. A node is either built directly
 * or copied from a template node. Within this class the device fields change only through
 * SetDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A node of a product's instance tree (a device or a production line).</summary>
public class ProductTree : ProductTreeNodeBase<ProductTree>
{
    public Guid? DeviceId { get; protected set; }
    public string DeviceCode { get; protected set; }
    public string DeviceName { get; protected set; }

    public ICollection<ProductOptionalModel> OptionalModels { get; protected set; } = new List<ProductOptionalModel>();
    public ICollection<ProductSparePart> SpareParts { get; protected set; } = new List<ProductSparePart>();

    /// <summary>Other top-level trees linked under this node.</summary>
    public ICollection<LinkedTree> LinkedChildren { get; protected set; } = new List<LinkedTree>();

    protected ProductTree()
    {
    }

    /// <summary>
    /// NodeLevel is assigned here because the base constructor doesn't take it.
    /// </summary>
    public ProductTree(Guid id, string displayName, string nodeLevel, string systemType, string nodeName, Guid? deviceId,
        string deviceCode, string deviceName, string positionNumber, Guid? parentId, int sortNum, string function,
        string profession, string rms, double failureRate, Guid? tenantId)
        : base(id, displayName, systemType, nodeName, positionNumber, parentId, sortNum, function, profession, rms,
            failureRate, tenantId)
    {
        NodeLevel = nodeLevel;
        SetDevice(deviceId, deviceCode, deviceName);
    }

    /// <summary>A new instance node under <paramref name="parentId"/> made from a template node.</summary>
    public static ProductTree CreateFromTemplate(Guid id, ProductTemplateTree template, Guid? parentId)
    {
        // The device arguments are null, so a node copied from a template starts with no device
        // bound.
        var node = new ProductTree(id, template.DisplayName, template.NodeLevel, template.SystemType, template.NodeName,
            null, null, null, template.PositionNumber, parentId, template.SortNum, template.Function, template.Profession,
            template.RMS, template.FailureRate, template.TenantId);
        node.CopyFrom(template);
        return node;
    }

    public void SetDevice(Guid? deviceId, string deviceCode, string deviceName)
    {
        DeviceId = deviceId;
        DeviceCode = deviceCode;
        DeviceName = deviceName;
    }

    /// <summary>
    /// Idempotent: a child that is already linked isn't added again. The new link's TreeId is this
    /// node's Id, so the Id must already be set.
    /// </summary>
    public void LinkChild(Guid childId)
    {
        if (LinkedChildren.All(x => x.ChildId != childId))
        {
            LinkedChildren.Add(new LinkedTree(Id, childId));
        }
    }

    /// <summary>
    /// Removes every link to childId; when none exists nothing changes.
    /// </summary>
    public void UnLinkChild(Guid childId)
    {
        LinkedChildren.RemoveAll(x => x.ChildId == childId);
    }

    /// <summary>
    /// Appends without any check, so the same part can be added twice, and the part's ProductTreeId
    /// isn't set here.
    /// </summary>
    public void AddSparePart(ProductSparePart sparePart)
    {
        SpareParts.Add(sparePart);
    }
}
