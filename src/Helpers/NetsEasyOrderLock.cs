/*
 * Serializes async work per order GUID with one SemaphoreSlim per key in a static dictionary, so
 * the lock holds only within one process. The handle's Dispose removes the entry and then releases
 * the semaphore. Callers must dispose the handle to free the order.
 */
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public static class NetsEasyOrderLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Locks = new();

    /// <summary>
    /// On timeout the handle is returned with owned false, so its Dispose releases nothing and the
    /// caller carries on without the lock.
    /// </summary>
    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        while (true)
        {
            var semaphore = Locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
            var acquired = await semaphore.WaitAsync(timeoutMs);

            //the last holder removed this semaphore before releasing it: wait on the current one
            if (!acquired || Locks.TryGetValue(orderGuid, out var current) && current == semaphore)
                return new Releaser(orderGuid, semaphore, acquired);

            // Releasing the stale semaphore lets its other waiters wake too and retry with the
            // current entry.
            semaphore.Release();
        }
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
            // A second Dispose is ignored, so the semaphore is never released twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_owned)
            {
                // Removes the entry only while it still maps to this semaphore; doing this before
                // Release makes a woken waiter see the mismatch and loop.
                Locks.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(_orderGuid, _semaphore));
                _semaphore.Release();
            }
        }
    }
}
