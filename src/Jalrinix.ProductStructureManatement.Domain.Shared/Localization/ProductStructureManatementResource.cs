namespace Jalrinix.ProductStructureManatement.Localization;

/// <summary>The module's texts, in the embedded Localization/ProductStructureManatement/*.json files.</summary>
public class ProductStructureManatementResource
{
}
