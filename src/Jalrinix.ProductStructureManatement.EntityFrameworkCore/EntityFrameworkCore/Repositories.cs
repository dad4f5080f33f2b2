/*
 * EF Core repositories for products, instance trees, template trees and node levels, each
 * registered as transient. Product count and page share one filtered query, and both tree
 * repositories share GetTreeAsync, which loads a root and the descendants that pass its filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.Abp.Trees;
using Jalrinix.ProductStructureManatement.ProductStructures;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.ProductStructureManatement.EntityFrameworkCore;

public class EfCoreProductRepository : EfCoreRepository<ProductStructureManatementDbContext, Product>,
    IProductRepository, ITransientDependency
{
    public EfCoreProductRepository(IDbContextProvider<ProductStructureManatementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Uses the same filter as GetListAsync, so the total agrees with the paged lists.
    /// </summary>
    public async Task<long> GetCountAsync(ProductType? dataType, string filter, Guid? fromTemplateId)
    {
        return await (await GetFilteredQueryAsync(dataType, filter, fromTemplateId)).LongCountAsync();
    }

    public async Task<List<Product>> GetListAsync(ProductType? dataType, string filter, Guid? fromTemplateId,
        int skipCount, int maxResultCount)
    {
        // Example: skipCount 20 and maxResultCount 10 return the 21st to 30th matching products by
        // name.
        return await (await GetFilteredQueryAsync(dataType, filter, fromTemplateId))
            .OrderBy(x => x.ProductName).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    private async Task<IQueryable<Product>> GetFilteredQueryAsync(ProductType? dataType, string filter, Guid? fromTemplateId)
    {
        // Each Where drops out when its argument is null or the filter is empty, so all three null
        // give every product. dataType and fromTemplateId must match exactly, while the filter is
        // matched as a substring of ProductName.
        return (await GetDbSetAsync())
            .Where(x => dataType == null || x.DataType == dataType)
            .Where(x => string.IsNullOrEmpty(filter) || x.ProductName.Contains(filter))
            .Where(x => fromTemplateId == null || x.FromTemplateId == fromTemplateId);
    }
}

/// <summary>What the instance and template tree repositories share.</summary>
public abstract class EfCoreProductTreeRepositoryBase<TEntity> : EfCoreTreeRepository<ProductStructureManatementDbContext, TEntity>
    where TEntity : ProductTreeNodeBase<TEntity>
{
    protected EfCoreProductTreeRepositoryBase(IDbContextProvider<ProductStructureManatementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Descendants are found by Code prefix plus a dot, so a root coded A matches A.B and A.B.C but
    /// not AB. Only descendants are filtered, never the root. They reach the caller through the
    /// root's Children once EF links them by ParentId, so a node left out also hides its children
    /// that pass.
    /// </summary>
    public async Task<TEntity?> GetTreeAsync(Guid id, bool? isEnabled, string businessType)
    {
        var root = await FindAsync(id);
        // An unknown id gives null and runs no descendant query.
        if (root != null)
        {
            var descendants = await (await GetDbSetAsync())
                .Where(x => x.Code.StartsWith(root.Code + "."))
                .Where(x => isEnabled == null || x.IsEnabled == isEnabled)
                .Where(x => string.IsNullOrEmpty(businessType) || x.BusinessType == businessType)
                .ToListAsync();
            await LoadDetailsAsync(descendants, true);
        }

        return root;
    }
}

public class EfCoreProductTreeRepository : EfCoreProductTreeRepositoryBase<ProductTree>, IProductTreeRepository, ITransientDependency
{
    public EfCoreProductTreeRepository(IDbContextProvider<ProductStructureManatementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public async Task DeleteProductSparePartAsync(Guid productSparePartId)
    {
        var dbContext = await GetDbContextAsync();
        // FindAsync looks at tracked entities before the database. An unknown id does nothing, and
        // the removal is only marked, to be written when the context is saved.
        var sparePart = await dbContext.Set<ProductSparePart>().FindAsync(productSparePartId);
        if (sparePart != null)
        {
            dbContext.Remove(sparePart);
        }
    }
}

public class EfCoreProductTemplateTreeRepository : EfCoreProductTreeRepositoryBase<ProductTemplateTree>,
    IProductTemplateTreeRepository, ITransientDependency
{
    public EfCoreProductTemplateTreeRepository(IDbContextProvider<ProductStructureManatementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}

public class EfCoreProductTreeNodeLevelRepository : EfCoreRepository<ProductStructureManatementDbContext, ProductTreeNodeLevel>,
    IProductTreeNodeLevelRepository, ITransientDependency
{
    public EfCoreProductTreeNodeLevelRepository(IDbContextProvider<ProductStructureManatementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public Task<ProductTreeNodeLevel?> FindByNameAsync(string name)
    {
        // Gives null when no level has the name; ABP's predicate FindAsync expects at most one
        // match.
        return FindAsync(x => x.Name == name);
    }
}
