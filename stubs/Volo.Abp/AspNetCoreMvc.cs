// Stand-in for Volo.Abp.AspNetCore.Mvc's automatic API controllers (not served) and for a sign-in service (not
// rebuilt): MVC serves each application service class as a controller under /api/app/{service}, with one unit
// of work per request and errors as {"error":{"message":"..."}}; "Authorization: Bearer <user>" signs in a
// user of the settings SignIn:Users, who holds the permissions listed there.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc;

public static class AbpHttpApiServiceCollectionExtensions
{
    /// <summary>Serves the application services of <paramref name="assemblies"/> over HTTP, with the sign-in stand-in.</summary>
    public static IServiceCollection AddAbpHttpApi(this IServiceCollection services, params Assembly[] assemblies)
    {
        services.AddAuthentication(BearerUserHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BearerUserHandler>(BearerUserHandler.SchemeName, null);
        services.AddControllers(options =>
            {
                options.Conventions.Add(new ApplicationServiceConvention());
                options.Filters.Add(new UnitOfWorkFilter());
            })
            .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
            .ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new ApplicationServiceControllerFeatureProvider());
                foreach (var assembly in assemblies)
                {
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
                }
            });
        services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
        return services;
    }
}

public class ApplicationServiceControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
    {
        return typeof(IApplicationService).IsAssignableFrom(typeInfo) && typeInfo.IsPublic && !typeInfo.IsAbstract &&
               !typeInfo.ContainsGenericParameters;
    }
}

/// <summary>
/// Routes: /api/app/{class name less AppService}[/{id}][/{method name less Async and its verb word}], all
/// kebab-case; the verb comes from the method name, simple parameters from the query string, and one class
/// parameter from the JSON body for POST and PUT.
/// </summary>
public class ApplicationServiceConvention : IApplicationModelConvention
{
    /// <summary>
    /// These are fewer prefixes than ABP's conventions, which also give GetAll GET, Post POST, Put
    /// PUT and Patch PATCH. Here a name such as PutItem or PatchItem falls to POST with its whole
    /// name kept in the route, and GetAllItems gets GET with "all-items" left in the route.
    /// </summary>
    private static readonly (string Prefix, string Verb)[] Verbs =
    {
        ("GetList", "GET"), ("Get", "GET"), ("Create", "POST"), ("Add", "POST"), ("Insert", "POST"),
        ("Update", "PUT"), ("Delete", "DELETE"), ("Remove", "DELETE")
    };

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(x => typeof(IApplicationService).IsAssignableFrom(x.ControllerType)))
        {
            var service = ToKebabCase(controller.ControllerType.Name.RemovePostFix("AppService"));
            foreach (var action in controller.Actions)
            {
                var name = action.ActionMethod.Name.RemovePostFix("Async");
                var (prefix, verb) = Verbs.FirstOrDefault(x => name.StartsWith(x.Prefix) &&
                    (name.Length == x.Prefix.Length || char.IsUpper(name[x.Prefix.Length])));
                var rest = prefix == null ? name : name.Substring(prefix.Length);
                verb ??= "POST";
                var route = "api/app/" + service +
                            (action.Parameters.Any(x => x.ParameterName == "id") ? "/{id}" : "") +
                            (rest.Length > 0 ? "/" + ToKebabCase(rest) : "");
                var selector = action.Selectors[0];
                selector.AttributeRouteModel = new AttributeRouteModel { Template = route };
                selector.ActionConstraints.Add(new HttpMethodActionConstraint(new[] { verb }));
                selector.EndpointMetadata.Add(new HttpMethodMetadata(new[] { verb }));
                foreach (var parameter in action.Parameters)
                {
                    var isSimple = TypeDescriptor.GetConverter(parameter.ParameterType).CanConvertFrom(typeof(string));
                    parameter.BindingInfo = new BindingInfo
                    {
                        BindingSource = parameter.ParameterName == "id" ? BindingSource.Path
                            : isSimple || verb is "GET" or "DELETE" ? BindingSource.Query
                            : BindingSource.Body
                    };
                }
            }
        }
    }

    private static string ToKebabCase(string name)
    {
        return Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();
    }
}

/// <summary>Completes the request's unit of work after the action, and turns exceptions into error bodies.</summary>
public class UnitOfWorkFilter : IAsyncActionFilter, IExceptionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if ((await next()).Exception == null)
        {
            await context.HttpContext.RequestServices.GetRequiredService<UnitOfWork>().CompleteAsync();
        }
    }

    public void OnException(ExceptionContext context)
    {
        var exception = context.Exception;
        // ABP also maps validation errors to 400, concurrency conflicts to 409 and
        // NotImplementedException to 501; here all of these give 500. ABP's error body can also
        // carry a code, details and validation errors, while this one carries only the message.
        var status = exception switch
        {
            AbpAuthorizationException => context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401,
            EntityNotFoundException => 404,
            IBusinessException => 403,
            _ => 500
        };
        context.HttpContext.RequestServices.GetRequiredService<ILogger<UnitOfWorkFilter>>().LogException(exception);
        var message = status == 500 ? "An internal error occurred during your request!" : exception.Message;
        context.Result = new ObjectResult(new { error = new { message } }) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}

public class BearerUserHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Bearer";

    public BearerUserHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith(SchemeName + " "))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var userName = header.Substring(SchemeName.Length + 1).Trim();
        var user = Context.RequestServices.GetRequiredService<IConfiguration>().GetSection("SignIn:Users").GetChildren()
            .FirstOrDefault(x => x["Name"] == userName);
        if (user == null)
        {
            return Task.FromResult(AuthenticateResult.Fail("Unknown user."));
        }

        var claims = user.GetSection("Permissions").GetChildren()
            .Select(x => new Claim(PermissionPolicyProvider.PermissionClaimType, x.Value!))
            .Append(new Claim(ClaimTypes.Name, userName));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        return WriteErrorAsync(StatusCodes.Status401Unauthorized, "Not signed in.");
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        return WriteErrorAsync(StatusCodes.Status403Forbidden, "The permission is not granted.");
    }

    private Task WriteErrorAsync(int status, string message)
    {
        Response.StatusCode = status;
        return Response.WriteAsJsonAsync(new { error = new { message } });
    }
}
