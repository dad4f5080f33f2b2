using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.Abp.Trees;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>Brings a tree up to date with a template tree: the part that instance and template trees share.</summary>
internal static class TemplateTreeSync
{
    /// <summary>
    /// For each node below the template's top that no node of the tree (by FromTemplateId) was made from, in code
    /// order so parents come first, inserts a node made by <paramref name="create"/> under the node that stands for
    /// the template node's parent (the tree's top for the template's top).
    /// </summary>
    public static async Task<List<TNode>> AddMissingNodesAsync<TNode>(ITreeRepository<TNode> repository,
        IProductTemplateTreeRepository templateRepository, Guid topTreeId, Guid sourceTopTreeId,
        Func<ProductTemplateTree, Guid, TNode> create) where TNode : ProductTreeNodeBase<TNode>
    {
        var nodes = await repository.GetChildrenAsync(topTreeId, recursive: true);
        var nodeIds = nodes.Where(x => x.FromTemplateId != null).GroupBy(x => x.FromTemplateId!.Value)
            .ToDictionary(x => x.Key, x => x.First().Id);
        nodeIds[sourceTopTreeId] = topTreeId;
        var added = new List<TNode>();
        foreach (var template in await templateRepository.GetChildrenAsync(sourceTopTreeId, true, true))
        {
            if (!nodeIds.ContainsKey(template.Id))
            {
                var node = await repository.InsertAsync(create(template, nodeIds[template.ParentId!.Value]));
                nodeIds[template.Id] = node.Id;
                added.Add(node);
            }
        }

        return added;
    }
}
