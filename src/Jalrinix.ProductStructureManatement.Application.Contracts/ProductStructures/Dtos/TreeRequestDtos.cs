/*
 * Request DTOs for reading a whole tree by device or device model, reading the nodes under a
 * parent, linking and unlinking top-level trees, and binding devices or device models to one node.
 */
using System;
using System.Collections.Generic;
using Jalrinix.DeviceModelManagement.DeviceModels;
using Jalrinix.EquipmentManagement.Devices;

namespace Jalrinix.ProductStructureManatement.ProductStructures.Dtos;

public class GetTreeDto
{
    public ProductType ProductType { get; set; }

    /// <summary>The device model or device.</summary>
    public Guid DataId { get; set; }

    public bool ContaineExtraChildTree { get; set; }

    /// <summary>True: enabled nodes only.</summary>
    public bool IsEnabled { get; set; }

    public string BusinessType { get; set; }
}

public class GetTreesByParentNodeRequestDto
{
    public Guid ParentNodeId { get; set; }
    public bool Recursive { get; set; }
}

public class LinkTreeToParentRequestDto
{
    public Guid ParentNodeId { get; set; }

    /// <summary>A top-level node.</summary>
    public Guid ChildNodeId { get; set; }
}

/// <summary>
/// Has the same fields as the link request and is a separate type for the unlink call.
/// </summary>
public class UnLinkTreeToParentRequestDto : LinkTreeToParentRequestDto
{
}

/// <summary>
/// Names a single node and carries full device DTOs from the equipment module, not bare ids.
/// </summary>
public class TreeLinkDeviceDto
{
    public Guid TreeId { get; set; }
    public List<DeviceDto> Devices { get; set; } = new();
}

public class TemplateTreeLinkDeviceModelDto
{
    public Guid TreeId { get; set; }
    public List<DeviceModelDto> DeviceModels { get; set; } = new();
}
