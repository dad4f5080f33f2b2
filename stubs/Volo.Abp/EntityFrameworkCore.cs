// Stand-in for Volo.Abp.EntityFrameworkCore (not served): the DbContext base, the DbContext provider that joins
// each DbContext to the unit of work, and the generic EF Core repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore
{
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IDbContextProvider<>), typeof(UnitOfWorkDbContextProvider<>));
        }
    }

    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        /// <summary>Stores the aggregate roots' ExtraProperties as a JSON column.</summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            var comparer = new ValueComparer<Dictionary<string, object>>(
                (a, b) => JsonSerializer.Serialize(a, JsonSerializerOptions.Default) == JsonSerializer.Serialize(b, JsonSerializerOptions.Default),
                x => JsonSerializer.Serialize(x, JsonSerializerOptions.Default).GetHashCode(),
                x => JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(x, JsonSerializerOptions.Default), JsonSerializerOptions.Default)!);
            // Unlike ABP, ConcurrencyStamp is a plain column here: not a concurrency token and
            // never renewed on save, so two updates from the same stamp both succeed.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                         .Where(x => x.ClrType.IsAssignableTo(typeof(AggregateRoot<Guid>))).ToList())
            {
                modelBuilder.Entity(entityType.ClrType)
                    .Property<Dictionary<string, object>>(nameof(AggregateRoot<Guid>.ExtraProperties))
                    .HasConversion(
                        x => JsonSerializer.Serialize(x, JsonSerializerOptions.Default),
                        x => JsonSerializer.Deserialize<Dictionary<string, object>>(x, JsonSerializerOptions.Default)!,
                        comparer);
            }
        }
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly TDbContext _dbContext;
        private readonly UnitOfWork _unitOfWork;

        public UnitOfWorkDbContextProvider(TDbContext dbContext, UnitOfWork unitOfWork)
        {
            _dbContext = dbContext;
            _unitOfWork = unitOfWork;
        }

        public async Task<TDbContext> GetDbContextAsync()
        {
            await _unitOfWork.EnlistAsync(_dbContext);
            return _dbContext;
        }
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    /// <summary>
    /// Details are the entity's collections of other entities; they are loaded where a call asks for them and
    /// a collection already loaded (and perhaps changed in memory) is left as it is.
    /// </summary>
    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity, Guid>
        where TDbContext : DbContext
        where TEntity : class, IEntity<Guid>
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        protected Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public async Task<TEntity?> FindAsync(Guid id, bool includeDetails = true)
        {
            var entity = await (await GetDbSetAsync()).FindAsync(id);
            return await LoadDetailsAsync(entity, includeDetails);
        }

        public async Task<TEntity> GetAsync(Guid id, bool includeDetails = true)
        {
            return await FindAsync(id, includeDetails) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true)
        {
            var entity = await (await GetDbSetAsync()).FirstOrDefaultAsync(predicate);
            return await LoadDetailsAsync(entity, includeDetails);
        }

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true)
        {
            return await FindAsync(predicate, includeDetails) ?? throw new EntityNotFoundException(typeof(TEntity));
        }

        public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return FindAsync(predicate, false);
        }

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false)
        {
            var entities = await (await GetDbSetAsync()).Where(predicate).ToListAsync();
            return await LoadDetailsAsync(entities, includeDetails);
        }

        public async Task<List<TEntity>> ToListAsync() => await (await GetDbSetAsync()).ToListAsync();

        public async Task<long> GetCountAsync() => await (await GetDbSetAsync()).LongCountAsync();

        public async Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount)
        {
            return await (await GetDbSetAsync()).Skip(skipCount).Take(maxResultCount).ToListAsync();
        }

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            (await GetDbContextAsync()).Add(entity);
            await SaveAsync(autoSave);
            return entity;
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            foreach (var entity in entities)
            {
                await InsertAsync(entity);
            }

            await SaveAsync(autoSave);
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Update(entity);
            }

            await SaveAsync(autoSave);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity);
            }

            await SaveAsync(autoSave);
        }

        /// <summary>
        /// The row is always removed outright; ABP turns deleting a soft-delete entity, such as a
        /// full-audited one, into setting IsDeleted and filters those rows out of queries.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            (await GetDbContextAsync()).Remove(entity);
            await SaveAsync(autoSave);
        }

        public async Task DeleteAsync(Guid id, bool autoSave = false)
        {
            var entity = await FindAsync(id, false);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave);
            }
        }

        public async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            (await GetDbContextAsync()).RemoveRange(entities);
            await SaveAsync(autoSave);
        }

        public async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity,
            Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression) where TProperty : class
        {
            var collection = (await GetDbContextAsync()).Entry(entity).Collection(propertyExpression);
            if (!collection.IsLoaded)
            {
                await collection.LoadAsync();
            }
        }

        protected async Task<T> LoadDetailsAsync<T>(T entities, bool includeDetails)
        {
            if (!includeDetails || entities == null)
            {
                return entities;
            }

            var dbContext = await GetDbContextAsync();
            foreach (var entity in entities as IEnumerable<TEntity> ?? new[] { (TEntity)(object)entities })
            {
                foreach (var collection in dbContext.Entry(entity).Collections
                             .Where(x => !x.IsLoaded && x.Metadata.TargetEntityType.ClrType != typeof(TEntity)))
                {
                    await collection.LoadAsync();
                }
            }

            return entities;
        }

        protected async Task SaveAsync(bool autoSave)
        {
            if (autoSave)
            {
                await (await GetDbContextAsync()).SaveChangesAsync();
            }
        }
    }
}
