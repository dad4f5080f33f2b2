// Stand-in for Volo.Abp.ObjectMapping and Volo.Abp.AutoMapper (not served): the object mapper behind
// ObjectMapper, built on AutoMapper from the profiles that modules add; validate: true asserts the whole
// configuration valid when the application starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);

        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            context.ServiceProvider.GetRequiredService<IObjectMapper>();
        }
    }

    public class AbpAutoMapperOptions
    {
        public List<Type> Profiles { get; } = new();

        public bool Validate { get; set; }

        public void AddMaps<TModule>(bool validate = false)
        {
            Profiles.AddRange(typeof(TModule).Assembly.GetTypes()
                .Where(x => typeof(Profile).IsAssignableFrom(x) && !x.IsAbstract));
            // One validate: true here makes every registered profile get validated, those of other
            // modules included, whereas ABP validates only the profiles added with validate: true.
            Validate |= validate;
        }
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options)
        {
            var configuration = new MapperConfiguration(expression => options.Value.Profiles.ForEach(expression.AddProfile));
            if (options.Value.Validate)
            {
                configuration.AssertConfigurationIsValid();
            }

            _mapper = configuration.CreateMapper();
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) =>
            _mapper.Map(source, destination);
    }

    public static class AbpAutoMapperExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            // TContext is ignored here, and the one shared IObjectMapper is registered; ABP
            // registers a context-specific IObjectMapper<TContext> instead.
            return services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
        }

        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> mappingExpression,
            Expression<Func<TDestination, TMember>> destinationMember)
        {
            return mappingExpression.ForMember(destinationMember, options => options.Ignore());
        }

        public static IMappingExpression<TSource, TDestination> IgnoreFullAuditedObjectProperties<TSource, TDestination>(
            this IMappingExpression<TSource, TDestination> mappingExpression)
            where TDestination : IFullAuditedObject
        {
            foreach (var property in typeof(IFullAuditedObject).GetProperties())
            {
                mappingExpression.ForMember(property.Name, options => options.Ignore());
            }

            return mappingExpression;
        }
    }
}
