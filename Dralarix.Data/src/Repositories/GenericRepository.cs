using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Interfaces;
using Dralarix.Data.Context;

namespace Dralarix.Data.Repositories;

/// <summary>
/// Repository over one entity set of the unit of work's context. Tracked reads are saved by the
/// next CommitAsync; FindAsync and GetAllAsync read without tracking.
/// </summary>
public class GenericRepository<T> : IGenericRepository<T> where T : class
{
    protected AppDbContext Context { get; }
    protected DbSet<T> Set { get; }

    public GenericRepository(AppDbContext context)
    {
        Context = context;
        Set = context.Set<T>();
    }

    /// <summary>
    /// Returns a tracked entity, taken from the change tracker without a query when already loaded,
    /// so edits to it are saved by the next commit.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => await Set.FindAsync([id], cancellationToken);

    public virtual async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default)
        => await Set.AsNoTracking().ToListAsync(cancellationToken);

    public virtual async Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => await Set.AsNoTracking().Where(predicate).ToListAsync(cancellationToken);

    public virtual async Task<IReadOnlyList<T>> FindTrackedAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => await Set.Where(predicate).ToListAsync(cancellationToken);

    /// <summary>
    /// Unlike FindAsync, this result is tracked.
    /// </summary>
    public virtual Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => Set.FirstOrDefaultAsync(predicate, cancellationToken);

    public Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => Set.AnyAsync(predicate, cancellationToken);

    public Task<int> CountAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => Set.CountAsync(predicate, cancellationToken);

    /// <summary>
    /// Only marks the entity Added; it is written and gets its key at the next commit.
    /// </summary>
    public async Task AddAsync(T entity, CancellationToken cancellationToken = default)
        => await Set.AddAsync(entity, cancellationToken);

    public virtual void Remove(T entity) => Set.Remove(entity);

    public virtual void RemoveRange(IEnumerable<T> entities) => Set.RemoveRange(entities);

    /// <summary>
    /// Tracked by default; pass false for read-only lists.
    /// </summary>
    public IQueryable<T> Query(bool tracked = true) => tracked ? Set : Set.AsNoTracking();
}
