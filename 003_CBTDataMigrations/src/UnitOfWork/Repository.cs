/*
 * Wraps one DbSet of the shared context. Reads return untracked entities, except FindTrackedAsync,
 * whose result is change-tracked, so edits to it are saved without calling Update. Update and
 * Remove attach the given instance, first detaching any other tracked instance with the same key
 * so the attach does not clash. Nothing is written until the unit of work saves.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace CBT.Data.UnitOfWork;

/// <summary>
/// Reads are no-tracking (callers hold one unit of work for long); FindTrackedAsync tracks; Update/Remove attach.
/// </summary>
public class Repository<T> : IRepository<T> where T : class
{
    private readonly CbtDbContext _context;
    private readonly DbSet<T> _set;

    public Repository(CbtDbContext context)
    {
        _context = context;
        _set = context.Set<T>();
    }

    public async Task<IEnumerable<T>> GetAllAsync() => await _set.AsNoTracking().ToListAsync();

    /// <summary>
    /// Reads the key through EF.Property, so this needs an int property named Id on the entity; it
    /// returns null when no row matches.
    /// </summary>
    public Task<T?> GetByIdAsync(int id) =>
        _set.AsNoTracking().FirstOrDefaultAsync(e => EF.Property<int>(e, "Id") == id);

    public async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate) =>
        await _set.AsNoTracking().Where(predicate).ToListAsync();

    public Task<T?> FindTrackedAsync(Expression<Func<T, bool>> predicate) => _set.FirstOrDefaultAsync(predicate);

    public Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate) =>
        _set.AsNoTracking().FirstOrDefaultAsync(predicate);

    /// <summary>
    /// Needs no AsNoTracking, since it returns a number rather than entities.
    /// </summary>
    public Task<int> CountAsync(Expression<Func<T, bool>> predicate) => _set.CountAsync(predicate);

    public async Task AddAsync(T entity) => await _set.AddAsync(entity);

    public Task AddRangeAsync(IEnumerable<T> entities) => _set.AddRangeAsync(entities);

    public void Update(T entity)
    {
        // An entity added but not yet saved stays Added
        if (_context.Entry(entity).State != EntityState.Added)
        {
            DetachOtherInstance(entity);
            _set.Update(entity);
        }
    }

    public void Remove(T entity)
    {
        DetachOtherInstance(entity);
        _set.Remove(entity);
    }

    // A page re-reads (no-tracking) what an earlier Update/Remove left tracked: the older instance gives way
    private void DetachOtherInstance(T entity)
    {
        var key = _context.Entry(entity).Metadata.FindPrimaryKey()!;
        // Builds the key values from the passed instance's current property values, in the key's
        // property order, and looks for an entity with those values among the instances this set
        // already tracks.
        var tracked = _set.Local.FindEntryUntyped(key.Properties.Select(p => _context.Entry(entity).Property(p.Name).CurrentValue));
        if (tracked != null && !ReferenceEquals(tracked.Entity, entity))
            tracked.State = EntityState.Detached;
    }
}
