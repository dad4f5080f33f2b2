/*
 * Node-level storage with a name lookup, whose nullable result allows a miss.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductTreeNodeLevelRepository : IRepository<ProductTreeNodeLevel, Guid>
{
    Task<ProductTreeNodeLevel?> FindByNameAsync(string name);
}
