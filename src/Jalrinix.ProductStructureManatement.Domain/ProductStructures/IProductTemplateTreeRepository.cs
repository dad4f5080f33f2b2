/*
 * Template-node storage: the generic tree repository plus a loaded-subtree read that matches the
 * instance repository's.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.Abp.Trees;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTemplateTreeRepository : ITreeRepository<ProductTemplateTree>
{
    /// <inheritdoc cref="IProductTreeRepository.GetTreeAsync"/>
    Task<ProductTemplateTree?> GetTreeAsync(Guid id, bool? isEnabled, string businessType);
}
