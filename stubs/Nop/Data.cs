// Stand-in of the platform's data access: one in-memory list per entity type behind IRepository<T>; as a database
// does, it hands out copies of its rows and stores copies of what it is given.
using System.Reflection;
using Nop.Core;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>The rows, for LINQ queries (copies, as read from a database).</summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
}

public class InMemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly List<TEntity> _rows = new();
    private readonly object _lock = new();
    private int _lastId;

    private static readonly MethodInfo _memberwiseClone =
        typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static TEntity Copy(TEntity entity) => entity == null ? null : (TEntity)_memberwiseClone.Invoke(entity, null);

    public IQueryable<TEntity> Table
    {
        get
        {
            lock (_lock)
                return _rows.Select(Copy).ToList().AsQueryable();
        }
    }

    public Task<TEntity> GetByIdAsync(int? id)
    {
        lock (_lock)
            return Task.FromResult(id is > 0 ? Copy(_rows.FirstOrDefault(e => e.Id == id)) : null);
    }

    /// <summary>
    /// publishEvent is ignored throughout, so no entity inserted, updated or deleted event is
    /// published, unlike the platform's repository.
    /// </summary>
    public Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
        {
            if (entity.Id <= 0)
                entity.Id = ++_lastId;
            else if (_rows.Any(e => e.Id == entity.Id))
                throw new InvalidOperationException($"{typeof(TEntity).Name} {entity.Id} exists already.");
            else
                _lastId = Math.Max(_lastId, entity.Id);
            _rows.Add(Copy(entity));
        }

        return Task.CompletedTask;
    }

    public Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
        {
            var index = _rows.FindIndex(e => e.Id == entity.Id);
            if (index < 0)
                throw new InvalidOperationException($"{typeof(TEntity).Name} {entity.Id} does not exist.");
            _rows[index] = Copy(entity);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rows are always removed, even for Customer, which the platform only marks Deleted.
    /// </summary>
    public Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
            _rows.RemoveAll(e => e.Id == entity.Id);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        var ids = entities.Select(e => e.Id).ToHashSet();
        lock (_lock)
            _rows.RemoveAll(e => ids.Contains(e.Id));
        return Task.CompletedTask;
    }
}
