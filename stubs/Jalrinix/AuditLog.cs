// Stand-in for the maker's audit-log module Jalrinix.AuditLog.Core (not served): a call of a method marked
// [HdAuditLog] writes one entry (its two names and the outcome) through IHdAuditLogDataWriter, which logs it.
// HTTP calls are seen by an MVC filter, in-process calls through a service's interfaces by a proxy.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Jalrinix.AuditLog.Core.DataWriter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.AuditLog.Core
{
    public class HdAuditLogCoreModule : AbpModule
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HdAuditLogAttribute : Attribute
    {
        public string ModuleName { get; }

        public string OperationName { get; }

        public HdAuditLogAttribute(string moduleName, string operationName)
        {
            ModuleName = moduleName;
            OperationName = operationName;
        }
    }

    public static class HdAuditLogServiceCollectionExtensions
    {
        /// <summary>Audits the marked methods of <typeparamref name="TModule"/>'s assembly.</summary>
        public static void PostConfigureAuditLog<TModule>(this ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.Configure<MvcOptions>(options => options.Filters.Add(new HdAuditLogActionFilter()));
            var auditedTypes = typeof(TModule).Assembly.GetTypes()
                .Where(x => x.GetMethods().Any(m => m.IsDefined(typeof(HdAuditLogAttribute)))).ToList();
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (!descriptor.IsKeyedService && descriptor.ServiceType.IsInterface &&
                    auditedTypes.Any(x => x.IsAssignableTo(descriptor.ServiceType)))
                {
                    services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, provider =>
                        HdAuditLogProxy.Create(descriptor.ServiceType,
                            descriptor.ImplementationFactory?.Invoke(provider) ??
                            ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType!),
                            provider.GetRequiredService<IHdAuditLogDataWriter>()), descriptor.Lifetime);
                }
            }
        }
    }

    public class HdAuditLogProxy : DispatchProxy
    {
        private object _target;
        private IHdAuditLogDataWriter _writer;

        public static object Create(Type interfaceType, object target, IHdAuditLogDataWriter writer)
        {
            var proxy = (HdAuditLogProxy)DispatchProxy.Create(interfaceType, typeof(HdAuditLogProxy));
            proxy._target = target;
            proxy._writer = writer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var map = _target.GetType().GetInterfaceMap(targetMethod!.DeclaringType!);
            var attribute = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, targetMethod)]
                .GetCustomAttribute<HdAuditLogAttribute>();
            object? result;
            try
            {
                result = targetMethod.Invoke(_target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Throw(e.InnerException!);
                throw;
            }

            if (attribute == null || result is not Task task)
            {
                return result;
            }

            return targetMethod.ReturnType.IsGenericType
                ? typeof(HdAuditLogProxy).GetMethod(nameof(AuditAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(targetMethod.ReturnType.GenericTypeArguments[0]).Invoke(this, new object[] { task, attribute })
                : AuditAsync<object>(task, attribute);
        }

        private async Task<T> AuditAsync<T>(Task task, HdAuditLogAttribute attribute)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                await _writer.WriteAsync(attribute.ModuleName, attribute.OperationName, e);
                throw;
            }

            await _writer.WriteAsync(attribute.ModuleName, attribute.OperationName, null);
            return task is Task<T> typed ? typed.Result : default!;
        }
    }

    public class HdAuditLogActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var attribute = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo
                .GetCustomAttribute<HdAuditLogAttribute>();
            var executed = await next();
            if (attribute != null)
            {
                await context.HttpContext.RequestServices.GetRequiredService<IHdAuditLogDataWriter>()
                    .WriteAsync(attribute.ModuleName, attribute.OperationName, executed.Exception);
            }
        }
    }
}

namespace Jalrinix.AuditLog.Core.DataWriter
{
    public interface IHdAuditLogDataWriter
    {
        Task WriteAsync(string moduleName, string operationName, Exception? exception);
    }

    public class HdAuditLogDataWriter : IHdAuditLogDataWriter, ITransientDependency
    {
        private readonly ILogger<HdAuditLogDataWriter> _logger;

        public HdAuditLogDataWriter(ILogger<HdAuditLogDataWriter> logger)
        {
            _logger = logger;
        }

        public Task WriteAsync(string moduleName, string operationName, Exception? exception)
        {
            _logger.LogInformation("Audit: {Module} {Operation} {Outcome}", moduleName, operationName,
                exception == null ? "succeeded" : "failed: " + exception.Message);
            return Task.CompletedTask;
        }
    }
}
