using System.Threading;
using System.Threading.Tasks;

namespace BatchTableRecognition.Controls;

/// <summary>
/// 作业级暂停令牌：长任务（批量 OCR / Excel 导出）在阶段边界 / 页面循环
/// 调 <see cref="WaitIfPausedAsync"/> 让出 CPU，不打断在飞的单次 OCR 请求。
/// volatile 读超轻量；并发模型简单：同一时刻只有一个批任务在跑，自旋 CAS 足够。
/// </summary>
public class PauseTokenSource
{
    /// <summary>
    /// A non-null value means paused; waiters await its task, and Resume completes it after
    /// swapping it back to null.
    /// </summary>
    private volatile TaskCompletionSource<bool>? _paused;

    /// <summary>当前是否处于暂停状态</summary>
    public bool IsPaused => _paused != null;

    /// <summary>
    /// Installs a new source only when none exists, so repeated Pause calls keep the one that
    /// waiters already hold.
    /// </summary>
    public void Pause() =>
        Interlocked.CompareExchange(ref _paused, new TaskCompletionSource<bool>(), null);

    public void Resume()
    {
        while (true)
        {
            var cur = _paused;
            if (cur == null) return;
            // Retry if another thread swapped the field in between; only the thread that clears it
            // completes the source, so SetResult runs once.
            if (Interlocked.CompareExchange(ref _paused, null, cur) == cur) { cur.SetResult(true); return; }
        }
    }

    public Task WaitIfPausedAsync(CancellationToken token = default)
    {
        var tcs = _paused;
        // Cancellation ends only this wait; it leaves the paused state unchanged.
        return tcs == null ? Task.CompletedTask : tcs.Task.WaitAsync(token);
    }
}
