namespace Jalrinix.ProductStructureManatement.ProductStructures;

/// <summary>
/// What a product's structure describes. Device models and production-line templates keep template trees;
/// devices and production lines keep instance trees.
/// </summary>
public enum ProductType
{
    DeviceModel,
    Device,
    ProductionLineTemplate,
    ProductionLine
}
