/*
 * Limits how many async jobs run at once. RunAsync takes a lease, awaits the work, and disposing
 * the lease frees the slot and hands it to the oldest waiter. One lock guards the active count,
 * the limit and a FIFO list of pending waiters. StatsChanged is raised outside that lock after
 * each change. A cancelled waiter is removed from the list only if Pump has not already granted it
 * a slot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TikTokLiveAssistant.Services
{
    public sealed class Scheduler
    {
        int _max;
        int _active;
        readonly object _lock = new();
        readonly LinkedList<TaskCompletionSource<IDisposable>> _waiters = new();

        public Scheduler(int maxConcurrency = 3) { _max = Math.Max(1, maxConcurrency); }
        public event EventHandler? StatsChanged;

        /// <summary>
        /// Raising the limit wakes queued waiters at once through Pump. Lowering it only stops new
        /// grants; running jobs keep their slots until their leases are disposed.
        /// </summary>
        public int MaxConcurrency { get { lock (_lock) return _max; } set { lock (_lock) { _max = Math.Max(1, value); Pump(); } StatsChanged?.Invoke(this, EventArgs.Empty); } }
        public int Active { get { lock (_lock) return _active; } }
        public int Waiting { get { lock (_lock) return _waiters.Count; } }

        public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct = default)
        {
            using var lease = await AcquireAsync(ct).ConfigureAwait(false);
            return await work(ct).ConfigureAwait(false);
        }

        public async Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct = default)
        {
            await RunAsync<object?>(async t => { await work(t).ConfigureAwait(false); return default; }, ct).ConfigureAwait(false);
        }

        async Task<IDisposable> AcquireAsync(CancellationToken ct)
        {
            TaskCompletionSource<IDisposable> tcs;
            LinkedListNode<TaskCompletionSource<IDisposable>> node;
            lock (_lock)
            {
                // The fast path also requires an empty queue, so a newcomer cannot overtake
                // waiters that are already queued even when a slot is free.
                if (_active < _max && _waiters.Count == 0)
                {
                    _active++;
                    StatsChanged?.Invoke(this, EventArgs.Empty);
                    return new Lease(this);
                }
                // RunContinuationsAsynchronously keeps a waiting job from resuming inline inside
                // Pump while the lock is still held.
                tcs = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
                node = _waiters.AddLast(tcs);
            }
            StatsChanged?.Invoke(this, EventArgs.Empty);

            using var reg = ct.Register(() =>
            {
                // node.List becomes null once Pump has dequeued this waiter. The lease is then
                // already granted and counted in _active, so the callback returns without
                // cancelling, since a cancelled task would lose that slot.
                lock (_lock) { if (node.List is not null) { _waiters.Remove(node); } else { return; } }
                tcs.TrySetCanceled(ct);
                StatsChanged?.Invoke(this, EventArgs.Empty);
            });
            return await tcs.Task.ConfigureAwait(false);
        }

        void Release()
        {
            lock (_lock)
            {
                // The guard keeps the count from going below zero.
                if (_active > 0) _active--;
                Pump();
            }
            StatsChanged?.Invoke(this, EventArgs.Empty);
        }

        void Pump()
        {
            while (_waiters.Count > 0 && _active < _max)
            {
                var node = _waiters.First!;
                _waiters.RemoveFirst();
                _active++;
                node.Value.TrySetResult(new Lease(this));
            }
        }

        sealed class Lease : IDisposable
        {
            Scheduler? _owner;
            public Lease(Scheduler owner) { _owner = owner; }
            /// <summary>
            /// Interlocked.Exchange clears the owner, so a second Dispose does nothing and one
            /// lease can never release two slots.
            /// </summary>
            public void Dispose() { var o = Interlocked.Exchange(ref _owner, null); o?.Release(); }
        }
    }
}
