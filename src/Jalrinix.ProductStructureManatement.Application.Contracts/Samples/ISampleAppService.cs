/*
 * Declares an empty sample service contract with no members.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.ProductStructureManatement.Samples;

public interface ISampleAppService : IApplicationService
{
}
