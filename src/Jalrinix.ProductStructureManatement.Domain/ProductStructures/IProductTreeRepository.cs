using System;
using System.Threading.Tasks;
using Jalrinix.Abp.Trees;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTreeRepository : ITreeRepository<ProductTree>
{
    /// <summary>
    /// The node with its descendants loaded as children; with <paramref name="isEnabled"/> or
    /// <paramref name="businessType"/>, only descendants that match (and whose ancestors match) are loaded.
    /// </summary>
    Task<ProductTree?> GetTreeAsync(Guid id, bool? isEnabled, string businessType);

    Task DeleteProductSparePartAsync(Guid productSparePartId);
}
