// Stand-in for Volo.Abp.Ddd.Application (not served): ApplicationService, CrudAppService and the module that
// creates application services with their LazyServiceProvider set, for HTTP and in-process callers alike.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddAuthorizationCore();
            context.Services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>());
            context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, JsonStringLocalizerFactory>());
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (!descriptor.IsKeyedService && descriptor.ImplementationType is { } type &&
                    typeof(ApplicationService).IsAssignableFrom(type))
                {
                    services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, provider =>
                    {
                        var service = (ApplicationService)ActivatorUtilities.CreateInstance(provider, type);
                        service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                        return service;
                    }, descriptor.Lifetime);
                }
            }
        }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    public interface ICrudAppService<TGetOutputDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : IApplicationService
    {
        Task<TGetOutputDto> GetAsync(TKey id);
        Task<PagedResultDto<TGetOutputDto>> GetListAsync(TGetListInput input);
        Task<TGetOutputDto> CreateAsync(TCreateInput input);
        Task<TGetOutputDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? LocalizationResource { get; set; }

        /// <summary>Kept for the services that set it; one mapper serves every context here.</summary>
        protected Type? ObjectMapperContext { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected ILogger Logger =>
            LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);

        protected IStringLocalizer L =>
            LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource!);

        /// <summary>Throws <see cref="AbpAuthorizationException"/> unless the caller holds the permission.</summary>
        protected async Task CheckPolicyAsync(string? policyName)
        {
            if (string.IsNullOrEmpty(policyName))
            {
                return;
            }

            var user = LazyServiceProvider.LazyGetService<IHttpContextAccessor>()?.HttpContext?.User ?? new ClaimsPrincipal();
            var result = await LazyServiceProvider.LazyGetRequiredService<IAuthorizationService>().AuthorizeAsync(user, policyName);
            if (!result.Succeeded)
            {
                throw new AbpAuthorizationException($"The permission {policyName} is required.");
            }
        }
    }

    public abstract class CrudAppService<TEntity, TGetOutputDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TGetOutputDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected virtual string? CreatePolicyName { get; }
        protected virtual string? UpdatePolicyName { get; }
        protected virtual string? DeletePolicyName { get; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        /// <summary>
        /// Unlike ABP's CrudAppService, which checks a GetPolicyName before reading, this GetAsync
        /// checks no permission; GetListAsync below likewise has no GetListPolicyName check.
        /// </summary>
        public virtual async Task<TGetOutputDto> GetAsync(TKey id)
        {
            return await MapToGetOutputDtoAsync(await Repository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<TGetOutputDto>> GetListAsync(TGetListInput input)
        {
            // Input that is not a paged request still gets default paging here, while ABP's
            // CrudAppService then returns every row. No sorting is applied either, whereas ABP
            // sorts by the input's sorting or, for entities with a creation time, by newest first.
            var paging = input as PagedResultRequestDto ?? new PagedResultRequestDto();
            var entities = await Repository.GetPagedListAsync(paging.SkipCount, paging.MaxResultCount);
            return new PagedResultDto<TGetOutputDto>(await Repository.GetCountAsync(), entities.Select(MapToGetOutputDto).ToList());
        }

        public virtual async Task<TGetOutputDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            var entity = await MapToEntityAsync(input);
            await Repository.InsertAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task<TGetOutputDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = await Repository.GetAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id);
        }

        protected virtual Task<TEntity> MapToEntityAsync(TCreateInput createInput)
        {
            return Task.FromResult(MapToEntity(createInput));
        }

        protected virtual TEntity MapToEntity(TCreateInput createInput)
        {
            return ObjectMapper.Map<TCreateInput, TEntity>(createInput);
        }

        protected virtual Task<TGetOutputDto> MapToGetOutputDtoAsync(TEntity entity)
        {
            return Task.FromResult(MapToGetOutputDto(entity));
        }

        protected virtual TGetOutputDto MapToGetOutputDto(TEntity entity)
        {
            return ObjectMapper.Map<TEntity, TGetOutputDto>(entity);
        }
    }
}
