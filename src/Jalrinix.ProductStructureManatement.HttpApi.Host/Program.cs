/*
 * Builds the web host from the ABP module tree and runs module initialization on the built
 * provider. It then maps controllers behind authentication and authorization and serves requests.
 */
using Jalrinix.ProductStructureManatement;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
await builder.Services.AddApplicationAsync<ProductStructureManatementHttpApiHostModule>();
var app = builder.Build();
await app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(app.Services);
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await app.RunAsync();

public partial class Program
{
}
