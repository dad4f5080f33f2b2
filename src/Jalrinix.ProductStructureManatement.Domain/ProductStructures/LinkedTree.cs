using System;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A top-level instance tree (<see cref="ChildId"/>) linked under an instance node (<see cref="TreeId"/>).</summary>
public class LinkedTree
{
    public Guid TreeId { get; protected set; }
    public Guid ChildId { get; protected set; }

    protected LinkedTree()
    {
    }

    public LinkedTree(Guid treeId, Guid childId)
    {
        TreeId = treeId;
        ChildId = childId;
    }
}

/// <summary>A top-level template tree (<see cref="ChildId"/>) linked under a template node (<see cref="TreeId"/>).</summary>
public class LinkedTemplateTree
{
    public Guid TreeId { get; protected set; }
    public Guid ChildId { get; protected set; }

    protected LinkedTemplateTree()
    {
    }

    public LinkedTemplateTree(Guid treeId, Guid childId)
    {
        TreeId = treeId;
        ChildId = childId;
    }
}
