// Stand-in for Volo.Abp.Authorization, Volo.Abp.Localization, Volo.Abp.Json, Volo.Abp.BackgroundJobs and
// Volo.Abp.Uow (none served): permissions checked as policies, the localizer behind L[...] reading the
// resource's embedded JSON texts, and one unit of work (a transaction) per scope.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string message) : base(message)
        {
        }
    }

    /// <summary>A policy name is a permission name: the policy asks for a claim of that permission.</summary>
    public class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public const string PermissionClaimType = "Permission";

        public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options)
        {
        }

        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            return await base.GetPolicyAsync(policyName) ??
                   new AuthorizationPolicyBuilder().RequireClaim(PermissionClaimType, policyName).Build();
        }
    }
}

namespace Volo.Abp.Localization
{
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, IStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceSource)
        {
            return _localizers.GetOrAdd(resourceSource, type => new JsonStringLocalizer(ReadTexts(type)));
        }

        public IStringLocalizer Create(string baseName, string location)
        {
            throw new NotSupportedException("Resources are created by type.");
        }

        /// <summary>Reads the "texts" of every embedded *.json file beside the resource type.</summary>
        private static Dictionary<string, string> ReadTexts(Type resourceType)
        {
            var texts = new Dictionary<string, string>();
            var assembly = resourceType.Assembly;
            foreach (var name in assembly.GetManifestResourceNames().Where(x => x.EndsWith(".json")))
            {
                using var document = JsonDocument.Parse(assembly.GetManifestResourceStream(name)!);
                foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
                {
                    texts[text.Name] = text.Value.GetString()!;
                }
            }

            return texts;
        }

        private class JsonStringLocalizer : IStringLocalizer
        {
            private readonly Dictionary<string, string> _texts;

            public JsonStringLocalizer(Dictionary<string, string> texts)
            {
                _texts = texts;
            }

            public LocalizedString this[string name] =>
                _texts.TryGetValue(name, out var value) ? new(name, value) : new(name, name, resourceNotFound: true);

            public LocalizedString this[string name, params object[] arguments] =>
                new(name, string.Format(this[name].Value, arguments));

            public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            {
                return _texts.Select(x => new LocalizedString(x.Key, x.Value));
            }
        }
    }
}

namespace Volo.Abp.Json
{
    /// <summary>Injected by the template tree service; none of its members is called.</summary>
    public interface IJsonSerializer
    {
    }

    public class AbpSystemTextJsonSerializer : IJsonSerializer, ITransientDependency
    {
    }
}

namespace Volo.Abp.BackgroundJobs
{
    public class AbpBackgroundJobsModule : AbpModule
    {
    }
}

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    /// <summary>
    /// The unit of work of a scope (an HTTP request): each DbContext that a repository uses joins it and opens
    /// a transaction; <see cref="CompleteAsync"/> saves and commits, and a scope that ends without it rolls back.
    /// </summary>
    public class UnitOfWork : IScopedDependency
    {
        private readonly List<DbContext> _dbContexts = new();

        public async Task EnlistAsync(DbContext dbContext)
        {
            if (!_dbContexts.Contains(dbContext))
            {
                _dbContexts.Add(dbContext);
                await dbContext.Database.BeginTransactionAsync();
            }
        }

        public async Task CompleteAsync()
        {
            foreach (var dbContext in _dbContexts)
            {
                await dbContext.SaveChangesAsync();
                await dbContext.Database.CommitTransactionAsync();
            }
        }
    }
}
