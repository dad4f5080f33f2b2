namespace Jalrinix.ProductStructureManatement.Permissions;

/// <summary>
/// Permission names start with the group name, then the service and the action, as the services write them:
/// ProductStructureManatement.Products.Create, ProductStructureManatement.ProductTemplateTree.SparePart.Edit and so on.
/// </summary>
public static class ProductStructureManatementPermissions
{
    public const string GroupName = "ProductStructureManatement";
}
