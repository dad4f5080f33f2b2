/*
 * Serves products through ABP's generic CRUD service, and the class-level [Authorize] requires an
 * authenticated caller. Listing passes filtering and paging to the product repository. Creating
 * first builds a root node in either the template tree or the instance tree, chosen by the
 * product's data type, then stores the product with that node's id inside one unit of work.
 * Deriving checks that the product is a template, then runs the domain manager's instance
 * derivation the requested number of times.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.Localization;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Jalrinix.Abp.Trees;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <inheritdoc cref="IProductsAppService" />
[Authorize]
public class ProductsAppService :
    CrudAppService<Product, ProductsDto, Guid, GetProductRequestDto,
        ProductCreateDto, ProductUpdateDto>,
    IProductsAppService
{
    /// <summary>
    /// Typed as the product repository, not the base generic one, so its custom count and list
    /// queries that take data type, filter and template id are reachable.
    /// </summary>
    private readonly IProductRepository _productRepository;
    private readonly IProductTreeNodeLevelRepository _productTreeNodeLevelRepository;
    private readonly IProductTemplateTreeAppService _productTemplateTreeAppService;
    private readonly IProductTreeAppService _productTreeAppService;
    private readonly IProductManager _productManager;
    private readonly IProductTemplateTreeRepository _productTemplateTreeRepository;

    /// <summary>
    /// Only create, delete and edit get policy names; reads fall back to the class-level
    /// [Authorize], so any authenticated user may get and list.
    /// </summary>
    protected override string CreatePolicyName => "ProductStructureManatement.Products.Create";
    protected override string DeletePolicyName => "ProductStructureManatement.Products.Delete";
    protected override string UpdatePolicyName => "ProductStructureManatement.Products.Edit";

    /// <inheritdoc />
    public ProductsAppService(IProductManager productManager, IProductTemplateTreeRepository productTemplateTreeRepository,
        IProductTemplateTreeAppService productTemplateTreeAppService, IProductTreeAppService productTreeAppService,
        IProductTreeNodeLevelRepository productTreeNodeLevelRepository, IProductRepository repository)
        : base(repository)
    {
        // Set here because this class derives from CrudAppService directly, not from the module's
        // base service, so localization and mapping would otherwise not use this module's resource
        // and profiles.
        LocalizationResource = typeof(ProductStructureManatementResource);
        ObjectMapperContext = typeof(ProductStructureManatementApplicationModule);
        _productManager = productManager;
        _productRepository = repository;
        _productTreeNodeLevelRepository = productTreeNodeLevelRepository;
        _productTemplateTreeAppService = productTemplateTreeAppService;
        _productTreeAppService = productTreeAppService;
        _productTemplateTreeRepository = productTemplateTreeRepository;
    }

    /// <inheritdoc />
    public override async Task<PagedResultDto<ProductsDto>> GetListAsync(GetProductRequestDto input)
    {
        // Count and page use the same three filters, so TotalCount matches the set the page is cut
        // from. For example, 45 matches with SkipCount 40 and MaxResultCount 10 give 5 items and a
        // total of 45.
        var totalCount = await _productRepository.GetCountAsync(input.DataType, input.Filter,input.FromTemplateId);
        var products = await _productRepository.GetListAsync(
            input.DataType, input.Filter, input.FromTemplateId,
            input.SkipCount,
            input.MaxResultCount);

        return new PagedResultDto<ProductsDto>(
            totalCount,
            products.Select(x => ObjectMapper.Map<Product, ProductsDto>(x)).ToList()
        );
    }

    /// <inheritdoc />
    [UnitOfWork]
    public override async Task<ProductsDto> CreateAsync(ProductCreateDto input)
    {
        // The override replaces the base CreateAsync entirely, so it must run the create policy
        // check itself.
        await CheckPolicyAsync(CreatePolicyName);
        //查询系统节点的id
        ProductTreeNodeLevel? nodeLevel = await _productTreeNodeLevelRepository.FindByNameAsync("系统");

        
        // Generated before the tree node so the node can carry ProductId and the product row is
        // later stored under that same id.
        Guid productId = GuidGenerator.Create();
        //如果【实例】，则在【产品结构树】创建节点，否则在【模板结构树】创建节点
        var treeId = Guid.Empty;
        // Device models and devices must name the model or device they describe; a missing DataId
        // stops creation before any node is written.
        if (input.DataType is ProductType.DeviceModel or ProductType.Device)
        {
            if (input.DataId==null)
            {
                throw new UserFriendlyException("产品数据类型为【设备模型结构树】或者【设备结构树】时，必须指定设备模型id或者设备id");
            }
        }
        // DeviceModel and ProductionLineTemplate get a root node in the template tree; every other
        // type, Device included, gets one in the instance tree. The node level is the one named 系统
        // if it exists, otherwise null. The model or device name is filled in only when the type
        // is DeviceModel or Device.
        if (input.DataType is ProductType.DeviceModel or ProductType.ProductionLineTemplate)
        {
            //模板目录
            treeId = (await _productTemplateTreeAppService.CreateAsync(new ProductTemplateTreeCreateDto()
            {
                ParentId = null,
                DisplayName = input.ProductName,
                NodeName = input.ProductName,
                Function = "",
                NodeLevel = nodeLevel?.Name,
                NodeLevelId = nodeLevel?.Id,
                PositionNumber = "",
                FailureRate = 0,
                Profession = "",
                SortNum = 0,
                RMS = "",
                SystemType = null,
                DeviceModelId = input.DataId,
                DeviceModelName = input.DataType == ProductType.DeviceModel ? input.ProductName : null,
                ProductId = productId
            })).Id;
        }
        else
        {
            //实例目录
            treeId = (await _productTreeAppService.CreateAsync(new ProductTreeCreateDto()
            {
                ParentId = null,
                DisplayName = input.ProductName,
                NodeName = input.ProductName,
                Function = "",
                NodeLevel = nodeLevel?.Name,
                NodeLevelId = nodeLevel?.Id,
                PositionNumber = "",
                FailureRate = 0,
                Profession = "",
                SortNum = 0,
                RMS = "",
                SystemType = null,
                DeviceId = input.DataId,
                DeviceName = input.DataType == ProductType.Device ? input.ProductName : null,
                ProductId = productId
            })).Id;
        }


        //写入产品表
        Product product = new Product(productId, input.ProductName, treeId,input.DataType,input.DataId,CurrentTenant.Id);
        // Runs after the tree node is created; within the unit of work, a failure here also
        // discards that node.
        product = await _productRepository.InsertAsync(product);

        //返回

        return ObjectMapper.Map<Product, ProductsDto>(product);
    }

    /// <summary>
    /// 派生实例
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [UnitOfWork]
    public virtual async Task DeriveInstanceAsync(DeriveProductDto input)
    {
        // Deriving instances is gated by the create permission rather than a separate one.
        await CheckPolicyAsync(CreatePolicyName);

        //查询模板
        var productTemplate = await _productRepository.GetAsync(input.ProductId);

        // Only template products, device models and production line templates, may be derived; any
        // other type is rejected before any tree is read.
        if (productTemplate.DataType != ProductType.DeviceModel && productTemplate.DataType != ProductType.ProductionLineTemplate)
        {
            throw new UserFriendlyException("只允许设备模型或者生产线模板派生实例！");
        }

        var templateTree = await _productTemplateTreeRepository.FindAsync(productTemplate.TreeId);
        var templateAllTreeChildren = await _productTemplateTreeRepository.GetChildrenAsync(productTemplate.TreeId, true);
        // Each pass derives one instance with the same device id, code and name. For example,
        // Count 3 creates three instances, and a Count of zero or less creates none.
        for (int i = 0; i < input.Count; i++)
        {
            //为实例创建树
            await _productManager.DeriveInstanceAsync(productTemplate,templateTree,input.DeviceId,input.DeviceCode,input.DeviceName);
        }

    }
    
    /// <summary>
    /// 根据数据类型和数据id获取产品
    /// </summary>
    /// <param name="productType"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ProductsDto> GetByDataIdAsync(ProductType productType, Guid id)
    {
        // Both data id and type must match, so the same id stored under another type yields no
        // product.
        var product = await _productRepository.FirstOrDefaultAsync(x => x.DataId == id && x.DataType == productType);
        return await MapToGetOutputDtoAsync(product);
    }
}
