/*
 * Declares the data-access contract for one entity type. Reads by Id, by predicate or by count are
 * asynchronous. Adds are asynchronous too, while Update and Remove only mark changes for a later
 * save.
 */
using System.Linq.Expressions;

namespace CBT.Data.UnitOfWork;

public interface IRepository<T> where T : class
{
    Task<IEnumerable<T>> GetAllAsync();
    Task<T?> GetByIdAsync(int id);
    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate);
    Task<T?> FindTrackedAsync(Expression<Func<T, bool>> predicate);
    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate);
    Task<int> CountAsync(Expression<Func<T, bool>> predicate);
    Task AddAsync(T entity);
    Task AddRangeAsync(IEnumerable<T> entities);
    void Update(T entity);
    void Remove(T entity);
}
