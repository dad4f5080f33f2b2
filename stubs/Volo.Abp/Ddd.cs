// Stand-in for Volo.Abp.Ddd.Domain, Volo.Abp.Guids and Volo.Abp.MultiTenancy (not served): entity bases, the
// repository contract, domain services, the Guid generator and the current tenant (one tenant: Id null).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
        /// <summary>Values without a column of their own; stored as JSON.</summary>
        public Dictionary<string, object> ExtraProperties { get; protected set; } = new();

        public string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }
    }

    public interface IFullAuditedObject
    {
        DateTime CreationTime { get; }
        Guid? CreatorId { get; }
        DateTime? LastModificationTime { get; }
        Guid? LastModifierId { get; }
        bool IsDeleted { get; }
        Guid? DeleterId { get; }
        DateTime? DeletionTime { get; }
    }

    public abstract class FullAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IFullAuditedObject
    {
        public DateTime CreationTime { get; protected set; }
        public Guid? CreatorId { get; protected set; }
        public DateTime? LastModificationTime { get; protected set; }
        public Guid? LastModifierId { get; protected set; }
        public bool IsDeleted { get; protected set; }
        public Guid? DeleterId { get; protected set; }
        public DateTime? DeletionTime { get; protected set; }

        protected FullAuditedAggregateRoot()
        {
        }

        protected FullAuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object id = null)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity?> FindAsync(TKey id, bool includeDetails = true);
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true);
        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false);
        Task<List<TEntity>> ToListAsync();
        Task<long> GetCountAsync();
        Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false);
        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);

        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity,
            Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression) where TProperty : class;
    }
}

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency
    {
    }

    /// <summary>
    /// This has no members here, whereas ABP's DomainService offers GuidGenerator, Clock,
    /// CurrentTenant, Logger and more through its LazyServiceProvider.
    /// </summary>
    public abstract class DomainService : IDomainService
    {
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>
    /// Every call gives a random Guid.NewGuid(), as ABP's SimpleGuidGenerator does; ABP's default
    /// IGuidGenerator, though, is its sequential generator.
    /// </summary>
    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        public Guid? Id => null;
    }
}
