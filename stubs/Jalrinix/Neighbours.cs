// Stand-ins for the maker's neighbour modules (not served): the device, device-model, spare-part catalogue and
// inventory services answer from the JSON data file that the setting Neighbours:DataFile names (relative to
// the content root; a sample ships as stubs/neighbour-data.json); the work-instruction (SOP) and failure-mode
// services keep the quotes they are told of in memory and log each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Jalrinix.DeviceModelManagement.DeviceModels;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.Neighbours
{
    public class NeighbourData
    {
        public List<DeviceDto> Devices { get; set; } = new();
        public List<DeviceModelDto> DeviceModels { get; set; } = new();
        public List<ProductDto> SpareParts { get; set; } = new();
        public List<ProductWithSkuDto> Inventory { get; set; } = new();
    }

    public class NeighbourDataStore : ISingletonDependency
    {
        public NeighbourData Data { get; }

        public NeighbourDataStore(IConfiguration configuration, IHostEnvironment environment)
        {
            var path = Path.Combine(environment.ContentRootPath, configuration["Neighbours:DataFile"]!);
            Data = JsonSerializer.Deserialize<NeighbourData>(File.ReadAllText(path), JsonSerializerOptions.Web)!;
        }

        public static T Get<T>(IEnumerable<T> records, Func<T, bool> predicate, Guid id)
        {
            return records.FirstOrDefault(predicate) ?? throw new EntityNotFoundException(typeof(T), id);
        }
    }

    /// <summary>The quotes of one module: quoting node id to source node id.</summary>
    public abstract class QuoteRecorder
    {
        private readonly ILogger _logger;

        public Dictionary<Guid, Guid> Quotes { get; } = new();

        protected QuoteRecorder(ILogger logger)
        {
            _logger = logger;
        }

        protected Task QuoteAsync(Guid sourceId, Guid targetId)
        {
            _logger.LogInformation("{Recorder}: {Target} quotes {Source}", GetType().Name, targetId, sourceId);
            lock (Quotes) Quotes[targetId] = sourceId;
            return Task.CompletedTask;
        }

        public Task CancelQuoteAsync(Guid entityId, string entityTypeName)
        {
            _logger.LogInformation("{Recorder}: quote of {Type} {Entity} cancelled", GetType().Name, entityTypeName, entityId);
            lock (Quotes) Quotes.Remove(entityId);
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.EquipmentManagement.Devices
{
    public class DeviceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public Guid? FromModelInstanceId { get; set; }
    }

    public interface IDeviceAppService
    {
        Task<DeviceDto> GetAsync(Guid id);
    }

    public class DeviceAppService : IDeviceAppService, ITransientDependency
    {
        private readonly Neighbours.NeighbourDataStore _store;

        public DeviceAppService(Neighbours.NeighbourDataStore store) => _store = store;

        public Task<DeviceDto> GetAsync(Guid id) =>
            Task.FromResult(Neighbours.NeighbourDataStore.Get(_store.Data.Devices, x => x.Id == id, id));
    }
}

namespace Jalrinix.DeviceModelManagement.DeviceModels
{
    public class DeviceModelDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DeviceModelCode { get; set; }
    }

    public interface IDeviceModelAppService
    {
        Task<DeviceModelDto> GetAsync(Guid id);
    }

    public class DeviceModelAppService : IDeviceModelAppService, ITransientDependency
    {
        private readonly Neighbours.NeighbourDataStore _store;

        public DeviceModelAppService(Neighbours.NeighbourDataStore store) => _store = store;

        public Task<DeviceModelDto> GetAsync(Guid id) =>
            Task.FromResult(Neighbours.NeighbourDataStore.Get(_store.Data.DeviceModels, x => x.Id == id, id));
    }
}

namespace Jalrinix.SparePart.Products
{
    public class ProductDto
    {
        public Guid Id { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string SpecificationName { get; set; }
        public string Unit { get; set; }
        public string FactoryName { get; set; }
        public string SupplierName { get; set; }
        public string CategoryName { get; set; }
    }

    public class GetListProductByIdsDto
    {
        public List<Guid> ProductIds { get; set; } = new();
    }

    /// <summary>Field filters: each one given must equal the product's field.</summary>
    public class GetListProductDto
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        public string Factory { get; set; }
        public string Supplier { get; set; }
        public string Category { get; set; }
    }

    public interface IProductAppService
    {
        Task<ListResultDto<ProductDto>> GetListProductsByIdsAsync(GetListProductByIdsDto input);

        Task<ListResultDto<ProductDto>> GetListProductsAsync(GetListProductDto input);
    }

    public class ProductAppService : IProductAppService, ITransientDependency
    {
        private readonly Neighbours.NeighbourDataStore _store;

        public ProductAppService(Neighbours.NeighbourDataStore store) => _store = store;

        public Task<ListResultDto<ProductDto>> GetListProductsByIdsAsync(GetListProductByIdsDto input) =>
            Task.FromResult(new ListResultDto<ProductDto>(_store.Data.SpareParts.Where(x => input.ProductIds.Contains(x.Id)).ToList()));

        public Task<ListResultDto<ProductDto>> GetListProductsAsync(GetListProductDto input)
        {
            static bool Matches(string filter, string value) => string.IsNullOrEmpty(filter) || filter == value;
            return Task.FromResult(new ListResultDto<ProductDto>(_store.Data.SpareParts.Where(x =>
                Matches(input.Name, x.ProductName) && Matches(input.Code, x.ProductCode) &&
                Matches(input.Specification, x.SpecificationName) && Matches(input.Unit, x.Unit) &&
                Matches(input.Factory, x.FactoryName) && Matches(input.Supplier, x.SupplierName) &&
                Matches(input.Category, x.CategoryName)).ToList()));
        }
    }
}

namespace Jalrinix.SparePart.Store
{
    /// <summary>A catalogue product with its current stock; the data file's inventory records give the Id and CurrentNum.</summary>
    public class ProductWithSkuDto : ProductDto
    {
        public int CurrentNum { get; set; }
    }

    public interface IInventoryAppService
    {
        Task<ProductWithSkuDto> GetProductWithSkuAsync(Guid productId);
    }

    public class InventoryAppService : IInventoryAppService, ITransientDependency
    {
        private readonly Neighbours.NeighbourDataStore _store;

        public InventoryAppService(Neighbours.NeighbourDataStore store) => _store = store;

        public Task<ProductWithSkuDto> GetProductWithSkuAsync(Guid productId)
        {
            var product = Neighbours.NeighbourDataStore.Get(_store.Data.SpareParts, x => x.Id == productId, productId);
            var stock = _store.Data.Inventory.FirstOrDefault(x => x.Id == productId);
            return Task.FromResult(new ProductWithSkuDto
            {
                Id = product.Id, ProductName = product.ProductName, ProductCode = product.ProductCode,
                SpecificationName = product.SpecificationName, Unit = product.Unit, FactoryName = product.FactoryName,
                SupplierName = product.SupplierName, CategoryName = product.CategoryName, CurrentNum = stock?.CurrentNum ?? 0
            });
        }
    }
}

namespace Jalrinix.WorkList.Sops
{
    public interface ISopAppService
    {
        Task QuoteByTemplateTreeAsync(Guid sourceTemplateTreeId, Guid templateTreeId, int entityType);

        Task CancelQuoteAsync(Guid entityId, string entityTypeName);
    }

    public class SopAppService : Neighbours.QuoteRecorder, ISopAppService, ISingletonDependency
    {
        public SopAppService(ILogger<SopAppService> logger) : base(logger)
        {
        }

        public Task QuoteByTemplateTreeAsync(Guid sourceTemplateTreeId, Guid templateTreeId, int entityType) =>
            QuoteAsync(sourceTemplateTreeId, templateTreeId);
    }
}

namespace Jalrinix.FailureModeManagement.FailureModes
{
    public interface IFailureModeAppService
    {
        Task QuoteByTemplateTreeAsync(Guid sourceTemplateTreeId, Guid templateTreeId, int entityType, string deviceModelCode);

        Task CancelQuoteAsync(Guid entityId, string entityTypeName);
    }

    public class FailureModeAppService : Neighbours.QuoteRecorder, IFailureModeAppService, ISingletonDependency
    {
        public FailureModeAppService(ILogger<FailureModeAppService> logger) : base(logger)
        {
        }

        public Task QuoteByTemplateTreeAsync(Guid sourceTemplateTreeId, Guid templateTreeId, int entityType, string deviceModelCode) =>
            QuoteAsync(sourceTemplateTreeId, templateTreeId);
    }
}
