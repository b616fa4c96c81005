using System.Linq.Expressions;
using Solsarel.Core;

namespace Solsarel.Data;

/// <summary>
/// Stores and loads one entity type. Calls made while a write transaction of the active provider
/// is open on the same async flow take part in it.
/// </summary>
public interface IRepository<TEntity> where TEntity : Entity
{
    /// <summary>
    /// Queryable table, for LinqToDB queries and joins.
    /// </summary>
    IQueryable<TEntity> Table { get; }

    TEntity? GetById(int id);

    IList<TEntity> GetAll();

    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>>? func = null);

    /// <summary>
    /// Inserts the entity and writes the new identity back to <see cref="Entity.Id"/>. A Guid is
    /// given only when the entity's is empty; LastModified is set to the given time or now (UTC).
    /// </summary>
    void Insert(TEntity entity, DateTime? lastModifiedUtc = null);

    void Insert(IEnumerable<TEntity> entities);

    Task InsertAsync(TEntity entity);

    void Update(TEntity entity, DateTime? lastModifiedUtc = null);

    Task UpdateAsync(TEntity entity);

    void Delete(TEntity entity);

    int Delete(Expression<Func<TEntity, bool>> predicate);

    Task DeleteAsync(TEntity entity);

    Task DeleteAsync(IList<TEntity> entities);
}
