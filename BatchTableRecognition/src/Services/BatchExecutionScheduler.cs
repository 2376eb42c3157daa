/*
 * Runs a list of work items with at most four running at once and lets only one run be active in
 * the process. RunAsync takes a static semaphore, sets the capacity and keeps a first-in,
 * first-out queue of started tasks. It awaits the oldest task, commits its outcome, then refills
 * the queue, so commits happen in index order. A fatal exception sets a shared stopped flag that
 * halts dispatch; work code sees that flag through an AsyncLocal read by ThrowIfDispatchStopped.
 * In every case, started tasks finish before the semaphore is released.
 */
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Services;

/// <summary>
/// 跨批处理协调工作项的执行。
/// </summary>
/// <remarks>
/// 每次启动有且仅有一个会话进入处理，直到该会话返回或取消。结果按索引回到调用者管理的
/// 上下文写入，不表示业务集合与 WPF 更新线程；更新由 <c>commit</c> 决定。
///
/// 取消会终止未启动工作。致命错误先停止新工作、等待已启动工作结束，再由调用者使用
/// <see cref="ThrowIfDispatchStopped"/> 或从结果读取，避免直接终止进程。
/// </remarks>
public static class BatchExecutionScheduler
{
    /// <summary>
    /// With one permit, a second RunAsync waits until the first has returned, including the wait
    /// for its drained tasks.
    /// </summary>
    private static readonly SemaphoreSlim SessionGate = new(1, 1);

    /// <summary>
    /// 当前异步调用是否已停止派发新文件。
    /// </summary>
    private static readonly AsyncLocal<Func<bool>?> DispatchStopped = new();

    /// <summary>
    /// 若当前会话已停止派发新工作则抛出批量停止异常。
    /// </summary>
    /// <exception cref="BatchDispatchStoppedException">启动未开始的工作被阻止。</exception>
    public static void ThrowIfDispatchStopped()
    {
        // Outside a run the value is null, so nothing is thrown.
        if (DispatchStopped.Value?.Invoke() == true)
            throw new BatchDispatchStoppedException();
    }

    /// <summary>
    /// 以不超过四个并发执行全部工作项。
    /// </summary>
    /// <typeparam name="T">工作项类型。</typeparam>
    /// <typeparam name="TResult">处理结果类型。</typeparam>
    /// <param name="items">待处理工作项。</param>
    /// <param name="parallelism">非致命剩余并发力量，运行时限制在一至四之间。</param>
    /// <param name="process">工作处理逻辑。</param>
    /// <param name="commit">当前调用者上下文中的结果提交逻辑。</param>
    /// <param name="isFatal">将需要整体停止的异常转换为批处理状态。</param>
    /// <param name="cancellationToken">批量取消令牌。</param>
    /// <param name="authorize">启动后、派发初始工作前返回当前准确性权限内的非致命并发池数。</param>
    /// <returns>执行完成、取消或记录致命错误后的批处理结果；已成的结果和错误不可丢失。</returns>
    public static async Task<BatchExecutionResult> RunAsync<T, TResult>(
        IReadOnlyList<T> items,
        int parallelism,
        Func<T, int, CancellationToken, Task<TResult>> process,
        Action<T, int, BatchItemOutcome<TResult>> commit,
        Func<Exception, bool> isFatal,
        CancellationToken cancellationToken = default,
        Func<Task<int>>? authorize = null)
    {
        // A cancellation here throws before the try block. The finally block does not run, which
        // is right because the permit was never taken.
        await SessionGate.WaitAsync(cancellationToken);
        var next = 0;
        var pending = new Queue<(int Index, Task<BatchItemOutcome<TResult>> Task)>();
        var result = new BatchExecutionResult();
        // Stored as an int so Interlocked and Volatile can share it safely across concurrently
        // running items.
        var stopped = 0;
        Exception? fatal = null;
        try
        {
            async Task<BatchItemOutcome<TResult>> Process(int index)
            {
                var previous = DispatchStopped.Value;
                DispatchStopped.Value = () => Volatile.Read(in stopped) != 0;
                try
                {
                    // An item dispatched just as cancellation arrives returns a canceled outcome
                    // without calling process.
                    cancellationToken.ThrowIfCancellationRequested();
                    return new(await process(items[index], index, cancellationToken), null, false);
                }
                catch (OperationCanceledException ex)
                    when (cancellationToken.IsCancellationRequested || ex is BatchDispatchStoppedException)
                { return new(default, ex, true); }
                catch (Exception ex)
                {
                    // Other exceptions land here, including an OperationCanceledException from a
                    // different token. CompareExchange keeps only the first fatal exception.
                    // Setting stopped makes Dispatch and ThrowIfDispatchStopped refuse new work.
                    if (isFatal(ex))
                    {
                        Interlocked.CompareExchange(ref fatal, ex, null);
                        Interlocked.Exchange(ref stopped, 1);
                    }
                    // Failed items, fatal or not, are not marked canceled, so they count as
                    // Completed.
                    return new(default, ex, false);
                }
                finally
                {
                    DispatchStopped.Value = previous;
                }
            }

            using var scope = AccuracyExecutionScope.Capture();
            // The authorized or requested count is clamped to the range 1 to 4, so a value of 0
            // gives 1 and a value of 8 gives 4.
            var capacity = Math.Clamp(authorize is null ? parallelism : await authorize(), 1, 4);

            void Dispatch()
            {
                // Dispatch fills free slots until items run out, a fatal stop occurs or
                // cancellation is requested. Tasks that have finished but are still queued still
                // take up slots.
                while (next < items.Count && pending.Count < capacity &&
                    Volatile.Read(in stopped) == 0 && !cancellationToken.IsCancellationRequested)
                {
                    var index = next++;
                    pending.Enqueue((index, Process(index)));
                    result.Started++;
                }
            }

            // A cancellation before any dispatch throws here; the finally block finds an empty
            // queue and releases the gate.
            cancellationToken.ThrowIfCancellationRequested();
            Dispatch();
            while (pending.Count > 0)
            {
                var (index, task) = pending.Dequeue();
                // Awaiting strictly in queue order means a fast later item waits behind a slow
                // earlier one before its commit and before its slot is refilled.
                var outcome = await task;
                commit(items[index], index, outcome);
                // Canceled outcomes are committed but not counted, so Started minus Completed
                // gives the canceled items.
                if (!outcome.Canceled)
                    result.Completed++;
                Dispatch();
            }

            // Canceled reflects the token at the end, even when every started item has finished.
            result.Canceled = cancellationToken.IsCancellationRequested;
            result.FatalError = fatal;
            return result;
        }
        finally
        {
            // 会话需要等待已启动工作自然结束，避免冲突工作并行；取消会阻止队列外的新工作。
            await Task.WhenAll(pending.Select(item => item.Task));
            SessionGate.Release();
        }
    }
}

/// <summary>
/// 表示当前文件派发已经由致命条件停止。
/// </summary>
public sealed class BatchDispatchStoppedException : OperationCanceledException
{
    /// <summary>
    /// 初始化不携带调用者取消令牌的停止信号。
    /// </summary>
    public BatchDispatchStoppedException()
        : base(LocalizationService.Current["Ui.BatchDispatchStoppedException.Text.Text01"])
    { }
}
