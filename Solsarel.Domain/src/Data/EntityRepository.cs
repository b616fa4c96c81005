/*
 * Repository over LinqToDB: every operation goes through Context, which looks up the active
 * provider on each use, creates this repository's own DataContext once, and asks the provider
 * which context to use. So work joins an open write transaction on the same async flow, else runs
 * on the repository's own context. The async insert, update and delete methods run synchronously
 * and return completed tasks; only GetAllAsync awaits the database.
 */
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Async;
using Solsarel.Core;

namespace Solsarel.Data;

/// <summary>
/// LinqToDB repository over the active provider. Each call uses the provider's open write
/// transaction on this async flow when there is one, else a context that opens a connection per
/// query.
/// </summary>
public class EntityRepository<TEntity>(IDbDataProviderManager dbDataProviderManager) : IRepository<TEntity> where TEntity : Entity
{
    private IDataContext? _ownContext;

    private IDataContext Context
    {
        get
        {
            // Checked on each use, so a missing provider fails at the first query, not at
            // construction.
            var provider = dbDataProviderManager.ActiveDbDataProvider
                           ?? throw new InvalidOperationException("No active data provider configured.");
            // Created from the first provider seen and reused afterwards, even if the active
            // provider changes.
            _ownContext ??= provider.CreateDataContext();
            return provider.GetDataContext(_ownContext);
        }
    }

    public IQueryable<TEntity> Table => Context.GetTable<TEntity>();

    public TEntity? GetById(int id) => Table.FirstOrDefault(x => x.Id == id);

    public IList<TEntity> GetAll() => Table.ToList();

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>>? func = null)
    {
        var query = func is null ? Table : func(Table);
        return await query.ToListAsync();
    }

    public void Insert(TEntity entity, DateTime? lastModifiedUtc = null)
    {
        // An existing Guid is kept, so callers can insert rows with known Guids.
        if (entity.Guid == Guid.Empty)
            entity.Guid = Guid.NewGuid();
        entity.LastModified = lastModifiedUtc ?? DateTime.UtcNow;
        // The identity the database assigns is written back, so the entity can be updated or
        // deleted afterwards.
        entity.Id = Context.InsertWithInt32Identity(entity);
    }

    public void Insert(IEnumerable<TEntity> entities)
    {
        foreach (var entity in entities)
            Insert(entity);
    }

    public Task InsertAsync(TEntity entity)
    {
        Insert(entity);
        return Task.CompletedTask;
    }

    public void Update(TEntity entity, DateTime? lastModifiedUtc = null)
    {
        entity.LastModified = lastModifiedUtc ?? DateTime.UtcNow;
        Context.Update(entity);
    }

    public Task UpdateAsync(TEntity entity)
    {
        Update(entity);
        return Task.CompletedTask;
    }

    public void Delete(TEntity entity) => Context.Delete(entity);

    /// <summary>
    /// Deletes in one statement without loading the rows, and returns how many were deleted.
    /// </summary>
    public int Delete(Expression<Func<TEntity, bool>> predicate) => Context.GetTable<TEntity>().Where(predicate).Delete();

    public Task DeleteAsync(TEntity entity)
    {
        Delete(entity);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(IList<TEntity> entities)
    {
        foreach (var entity in entities)
            Delete(entity);
        return Task.CompletedTask;
    }
}
