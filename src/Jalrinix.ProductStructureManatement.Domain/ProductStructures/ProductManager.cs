/*
 * Creates products together with the root node of their tree, always in the same order. It
 * generates the product id, builds the root, stamps it with that id, inserts the root, and then
 * inserts the product that points at the root's id. Template and instance roots are built alike
 * but go to different repositories. Deriving copies a template root, binds the device, passes both
 * root ids to the tree manager's SyncFromTemplateAsync, and raises the template's ChildCount
 * before inserting the new product.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.ProductStructureManatement.ProductStructures;

public interface IProductManager
{
    /// <summary>Creates the product of a device (or other instance) with the root of its instance tree.</summary>
    Task<(Product Product, ProductTree Tree)> CreateTreeAsync(string name, ProductType productType, Guid dataId, string code);

    /// <summary>Creates the product of a device model (or other template) with the root of its template tree.</summary>
    Task<(Product Product, ProductTemplateTree Tree)> CreateTemplateTreeAsync(string name, ProductType productType, Guid dataId);

    /// <summary>
    /// Creates an instance product of the template product, with an instance tree made from the template tree
    /// whose root carries the device.
    /// </summary>
    Task<Product> DeriveInstanceAsync(Product productTemplate, ProductTemplateTree templateTree, Guid? deviceId,
        string deviceCode, string deviceName);
}

public class ProductManager : DomainService, IProductManager
{
    private readonly IProductRepository _productRepository;
    private readonly IProductTreeRepository _productTreeRepository;
    private readonly IProductTemplateTreeRepository _productTemplateTreeRepository;
    private readonly IProductTreeManager _productTreeManager;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;

    public ProductManager(IProductRepository productRepository, IProductTreeRepository productTreeRepository,
        IProductTemplateTreeRepository productTemplateTreeRepository, IProductTreeManager productTreeManager,
        IGuidGenerator guidGenerator, ICurrentTenant currentTenant)
    {
        _productRepository = productRepository;
        _productTreeRepository = productTreeRepository;
        _productTemplateTreeRepository = productTemplateTreeRepository;
        _productTreeManager = productTreeManager;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
    }

    public async Task<(Product Product, ProductTree Tree)> CreateTreeAsync(string name, ProductType productType, Guid dataId, string code)
    {
        // The product id is generated first because the root must carry it before either row
        // exists.
        var productId = _guidGenerator.Create();
        // The name fills the display name, node name and device name, dataId becomes the device id
        // and code the device code; a null parent makes this a root.
        var tree = new ProductTree(_guidGenerator.Create(), name, null, null, name, dataId, code, name, "", null, 0, "",
            "", "", 0, _currentTenant.Id);
        tree.SetProductId(productId);
        // Autosave is true, so the root is written before the product row that refers to its id.
        await _productTreeRepository.InsertAsync(tree, true);
        return (await InsertProductAsync(productId, name, tree.Id, productType, dataId), tree);
    }

    public async Task<(Product Product, ProductTemplateTree Tree)> CreateTemplateTreeAsync(string name, ProductType productType, Guid dataId)
    {
        var productId = _guidGenerator.Create();
        // Has the same root shape as the instance root, but without device fields, which a
        // template node lacks; the device model is passed in the next step.
        var tree = new ProductTemplateTree(_guidGenerator.Create(), name, null, name, "", null, 0, "", "", "", 0,
            _currentTenant.Id);
        tree.SetDeviceModel(dataId, name);
        tree.SetProductId(productId);
        await _productTemplateTreeRepository.InsertAsync(tree, true);
        return (await InsertProductAsync(productId, name, tree.Id, productType, dataId), tree);
    }

    public async Task<Product> DeriveInstanceAsync(Product productTemplate, ProductTemplateTree templateTree, Guid? deviceId,
        string deviceCode, string deviceName)
    {
        var productId = _guidGenerator.Create();
        // A null parent makes the copy a new root rather than a node under the template tree.
        var root = ProductTree.CreateFromTemplate(_guidGenerator.Create(), templateTree, null);
        root.SetDevice(deviceId, deviceCode, deviceName);
        root.SetProductId(productId);
        // Inserted without autosave; the sync below works from root.Id, which is already set
        // because the id came from the generator.
        await _productTreeRepository.InsertAsync(root);
        await _productTreeManager.SyncFromTemplateAsync(root.Id, templateTree.Id);
        // The count is raised on the passed template object, and this method doesn't update that
        // product, so saving it rests on the caller or on change tracking; a count of 2 becomes 3
        // for each instance derived.
        productTemplate.ChildCount++;
        // The name falls back to the template's name only when deviceName is null, so an empty
        // string is kept. DeviceModel maps to Device and any other type maps to ProductionLine.
        // DataId is the device id, which may be null, and the tenant comes from the template, not
        // from the current tenant.
        var product = new Product(productId, deviceName ?? productTemplate.ProductName, root.Id,
            productTemplate.DataType == ProductType.DeviceModel ? ProductType.Device : ProductType.ProductionLine,
            deviceId, productTemplate.TenantId, productTemplate.Id);
        return await _productRepository.InsertAsync(product, true);
    }

    /// <summary>
    /// The shared last step of both create methods: the product takes the current tenant, has no
    /// template link and is saved at once.
    /// </summary>
    private Task<Product> InsertProductAsync(Guid productId, string name, Guid treeId, ProductType productType, Guid dataId)
    {
        return _productRepository.InsertAsync(new Product(productId, name, treeId, productType, dataId, _currentTenant.Id), true);
    }
}
