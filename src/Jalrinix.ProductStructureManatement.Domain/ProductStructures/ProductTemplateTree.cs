using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>A node of a template tree (a device model or a production-line template).</summary>
public class ProductTemplateTree : ProductTreeNodeBase<ProductTemplateTree>
{
    /// <summary>The node that this one quotes; set on every node of a quoted subtree.</summary>
    public Guid? QuoteFromTemplateId { get; protected set; }

    /// <summary>The name of the template quoted from; set on the quote node, the top of the quoted subtree, alone.</summary>
    public string QuoteFromTemplateName { get; protected set; }

    public ICollection<ProductTemplateOptionalModel> OptionalModels { get; protected set; } = new List<ProductTemplateOptionalModel>();
    public ICollection<ProductTemplateSparePart> SpareParts { get; protected set; } = new List<ProductTemplateSparePart>();

    /// <summary>Other top-level trees linked under this node.</summary>
    public ICollection<LinkedTemplateTree> LinkedChildren { get; protected set; } = new List<LinkedTemplateTree>();

    protected ProductTemplateTree()
    {
    }

    public ProductTemplateTree(Guid id, string displayName, string systemType, string nodeName, string positionNumber,
        Guid? parentId, int sortNum, string function, string profession, string rms, double failureRate, Guid? tenantId)
        : base(id, displayName, systemType, nodeName, positionNumber, parentId, sortNum, function, profession, rms,
            failureRate, tenantId)
    {
    }

    /// <summary>
    /// A new node under <paramref name="parentId"/> made from another template's node, with its optional models
    /// and spare parts, each marked as coming from that node.
    /// </summary>
    public static ProductTemplateTree CreateFromTemplate(Guid id, ProductTemplateTree template, Guid? parentId)
    {
        var node = new ProductTemplateTree(id, template.DisplayName, template.SystemType, template.NodeName,
            template.PositionNumber, parentId, template.SortNum, template.Function, template.Profession, template.RMS,
            template.FailureRate, template.TenantId);
        node.CopyFrom(template);
        foreach (var model in template.OptionalModels)
        {
            node.OptionalModels.Add(new ProductTemplateOptionalModel
            {
                TreeId = id, ModelId = model.ModelId, ModelName = model.ModelName, SourceTemplateTreeId = template.Id
            });
        }

        foreach (var part in template.SpareParts)
        {
            node.AddSparePart(new ProductTemplateSparePart
            {
                EntityId = part.EntityId, ProductTemplateTreeId = id, SourceTemplateTreeId = template.Id, Name = part.Name,
                Code = part.Code, Specification = part.Specification, Unit = part.Unit, Factory = part.Factory,
                Supplier = part.Supplier, Category = part.Category
            });
        }

        return node;
    }

    public void SetQuoteFromTemplateId(Guid? quoteFromTemplateId, string quoteFromTemplateName)
    {
        QuoteFromTemplateId = quoteFromTemplateId;
        QuoteFromTemplateName = quoteFromTemplateName;
    }

    public void LinkChild(Guid childId)
    {
        if (LinkedChildren.All(x => x.ChildId != childId))
        {
            LinkedChildren.Add(new LinkedTemplateTree(Id, childId));
        }
    }

    public void UnLinkChild(Guid childId)
    {
        LinkedChildren.RemoveAll(x => x.ChildId == childId);
    }

    public void AddSparePart(ProductTemplateSparePart sparePart)
    {
        SpareParts.Add(sparePart);
    }
}
