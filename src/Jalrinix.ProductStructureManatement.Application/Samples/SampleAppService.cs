/*
 * Sample service whose two methods each return a fixed value of 42. The first needs no login,
 * while the second carries [Authorize] and so requires an authenticated caller.
 */
using System.Threading.Tasks;
using Jalrinix.ProductStructureManatement.Permissions;
using Jalrinix.ProductStructureManatement.Samples;
using Microsoft.AspNetCore.Authorization;

namespace Jalrinix.ProductStructureManatement.Samples;

public class SampleAppService : ProductStructureManatementAppService, ISampleAppService
{
    public Task<SampleDto> GetAsync()
    {
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }

    [Authorize]
    public Task<SampleDto> GetAuthorizedAsync()
    {
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }
}
