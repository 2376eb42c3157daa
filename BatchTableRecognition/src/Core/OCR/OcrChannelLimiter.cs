/*
 * Controls admission to two static online OCR channels, one shared by experience callers and one
 * for professional requests. EnterAsync first waits for a concurrency slot. It then serializes
 * starts through a one-permit semaphore so that consecutive starts are spaced by 1000/qps
 * milliseconds. Finally it returns a lease whose Dispose frees the slot and wakes every waiter to
 * re-check. Callers must dispose the lease when their request ends. If cancellation or a dispatch
 * stop hits after a slot is taken, the slot is released before the exception propagates.
 */
using System.Diagnostics;
using BatchTableRecognition.Services;

namespace BatchTableRecognition.Core.OCR;

/// <summary>在线资源准入。
/// 
/// - 体验型：并发 ≤ 2 且 QPS ≤ 2，体验 Key 内部共享；
/// - 专业型：这里只给单个专业请求一次准入 (并发=1, QPS=2)；
/// 
/// 同一资源内部多次互斥地申请准入，可组成更小的串行片段队列；
/// 准入成功不表示当前一定在执行 OCR RPC，也不得由此扩大并发或 QPS。
/// </summary>
public static class OcrChannelLimiter
{
    private static readonly Channel SharedExperience = new(2);
    private static readonly Channel Professional = new(1);

    public static Task<IDisposable> EnterExperienceAsync(int maxParallelism, int qps, CancellationToken token)
        => SharedExperience.EnterAsync(Math.Clamp(maxParallelism, 1, 2), Math.Clamp(qps, 1, 2), token);

    public static Task<IDisposable> EnterProfessionalAsync(CancellationToken token)
        => Professional.EnterAsync(parallelism: 1, qps: 2, token);

    private sealed class Channel(int capacity)
    {
        private readonly object _sync = new();
        private readonly List<int> _activeLimits = [];
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly SemaphoreSlim _starts = new(1, 1);
        private long _lastStart;

        public async Task<IDisposable> EnterAsync(int parallelism, int qps, CancellationToken token)
        {
            parallelism = Math.Clamp(parallelism, 1, capacity);
            while (true)
            {
                token.ThrowIfCancellationRequested(); BatchExecutionScheduler.ThrowIfDispatchStopped(); Task wait;
                // The limit is the smaller of the caller's parallelism and every active holder's,
                // or the capacity when nothing is held. With capacity 2 and one holder at
                // parallelism 1, the limit is 1, the count is 1, and the caller waits.
                lock (_sync) { int limit = Math.Min(parallelism, _activeLimits.DefaultIfEmpty(capacity).Min()); if (_activeLimits.Count < limit) { _activeLimits.Add(parallelism); break; } wait = _changed.Task; }
                await wait.WaitAsync(token);
            }
            try
            {
                await _starts.WaitAsync(token);
                try
                {
                    // With qps 2 the interval is 500 ms. If the previous start was 200 ms ago,
                    // wait is 300 ms; a _lastStart of 0 means no start yet, so there is no delay.
                    double gap = Stopwatch.GetElapsedTime(_lastStart).TotalMilliseconds; double wait = 1000.0 / qps - gap;
                    if (_lastStart != 0 && wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), token);
                    token.ThrowIfCancellationRequested(); BatchExecutionScheduler.ThrowIfDispatchStopped(); _lastStart = Stopwatch.GetTimestamp();
                }
                finally { _starts.Release(); }
                return new Lease(() => Release(parallelism));
            }
            catch { Release(parallelism); throw; }
        }

        private void Release(int limit)
        {
            TaskCompletionSource changed;
            lock (_sync)
            {
                // Removes one entry equal to the holder's parallelism; equal values are
                // interchangeable, so any match is fine.
                _activeLimits.Remove(limit);
                // Swaps in a fresh source under the lock and completes the old one outside it, so
                // every waiter that captured the old task loops and re-evaluates.
                changed = _changed; _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            changed.TrySetResult();
        }
    }

    private sealed class Lease(Action release) : IDisposable
    {
        private int _disposed;
        /// <summary>
        /// The exchange makes Dispose idempotent: only the first call runs release.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) release(); }
    }
}
