using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public static class NetsEasyOrderLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Locks = new();

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        var semaphore = Locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
        var acquired = await semaphore.WaitAsync(timeoutMs);

        return new Releaser(orderGuid, semaphore, acquired);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly SemaphoreSlim _semaphore;
        private readonly bool _owned;
        private bool _disposed;

        public Releaser(Guid orderGuid, SemaphoreSlim semaphore, bool owned)
        {
            _orderGuid = orderGuid;
            _semaphore = semaphore;
            _owned = owned;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_owned)
            {
                _semaphore.Release();
            }

            if (_semaphore.CurrentCount == 1)
            {
                Locks.TryRemove(_orderGuid, out _);
            }
        }
    }
}
