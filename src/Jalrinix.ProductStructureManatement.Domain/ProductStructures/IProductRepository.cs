using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductRepository : IRepository<Product, Guid>
{
    /// <summary>Counts the products that <see cref="GetListAsync(ProductType?, string, Guid?, int, int)"/> pages through.</summary>
    Task<long> GetCountAsync(ProductType? dataType, string filter, Guid? fromTemplateId);

    /// <summary>Products of the data type, whose name holds the filter, derived from the template; each given filter applies.</summary>
    Task<List<Product>> GetListAsync(ProductType? dataType, string filter, Guid? fromTemplateId, int skipCount, int maxResultCount);
}
