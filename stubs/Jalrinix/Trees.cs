// Stand-in for the maker's tree module Jalrinix.Abp.Trees (not served): the tree entity base with dotted codes
// (00001.00002) and levels from 1 at the root, given when a node is inserted, and the tree repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.Abp.Trees;

public abstract class TreeEntity<TEntity> : FullAuditedAggregateRoot<Guid> where TEntity : TreeEntity<TEntity>
{
    public string Code { get; internal set; }

    public int Level { get; internal set; }

    public Guid? ParentId { get; set; }

    public TEntity? Parent { get; set; }

    public ICollection<TEntity> Children { get; set; } = new List<TEntity>();

    public int ChildrenCount { get; protected set; }

    protected TreeEntity()
    {
    }

    protected TreeEntity(Guid id, Guid? parentId) : base(id)
    {
        ParentId = parentId;
    }

    /// <summary>The codes of every ancestor, the root first.</summary>
    public List<string> GetParentCodes()
    {
        var parts = Code.Split('.');
        return Enumerable.Range(1, parts.Length - 1).Select(x => string.Join(".", parts.Take(x))).ToList();
    }
}

public interface ITreeRepository<TEntity> : IRepository<TEntity, Guid> where TEntity : TreeEntity<TEntity>
{
    /// <summary>The direct children, or with <paramref name="recursive"/> every descendant, in code order.</summary>
    Task<List<TEntity>> GetChildrenAsync(Guid parentId, bool includeDetails = false, bool recursive = false);
}

public class EfCoreTreeRepository<TDbContext, TEntity> : EfCoreRepository<TDbContext, TEntity>, ITreeRepository<TEntity>
    where TDbContext : DbContext
    where TEntity : TreeEntity<TEntity>
{
    public EfCoreTreeRepository(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>Gives the node the code after its last sibling's (saved or not) and the level below its parent.</summary>
    public override async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
    {
        var dbSet = await GetDbSetAsync();
        var parent = entity.ParentId == null ? null : await dbSet.FindAsync(entity.ParentId.Value);
        var siblingCodes = await dbSet.Where(x => x.ParentId == entity.ParentId).Select(x => x.Code).ToListAsync();
        var last = siblingCodes.Concat(dbSet.Local.Where(x => x.ParentId == entity.ParentId).Select(x => x.Code))
            .Select(x => int.Parse(x.Split('.').Last())).DefaultIfEmpty(0).Max();
        entity.Code = (parent == null ? "" : parent.Code + ".") + (last + 1).ToString("D5");
        entity.Level = (parent?.Level ?? 0) + 1;

        return await base.InsertAsync(entity, autoSave);
    }

    public async Task<List<TEntity>> GetChildrenAsync(Guid parentId, bool includeDetails = false, bool recursive = false)
    {
        var dbSet = await GetDbSetAsync();
        var query = dbSet.Where(x => x.ParentId == parentId);
        if (recursive)
        {
            var code = (await dbSet.FindAsync(parentId))!.Code + ".";
            query = dbSet.Where(x => x.Code.StartsWith(code));
        }

        return await LoadDetailsAsync(await query.OrderBy(x => x.Code).ToListAsync(), includeDetails);
    }
}

/// <summary>Marks a service that serves a tree of <typeparamref name="TDto"/>; no member is called through it.</summary>
public interface ITreeAppService<TDto> : IApplicationService
{
}

public enum DropPosition
{
    Inside = 0,
    Before = 1,
    After = 2
}
