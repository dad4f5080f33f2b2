/*
 * Carries a single integer Value for the sample service.
 */
namespace Jalrinix.ProductStructureManatement.Samples;

public class SampleDto
{
    public int Value { get; set; }
}
