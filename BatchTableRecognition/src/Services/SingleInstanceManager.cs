/*
 * Keeps one running copy per session by owning a named mutex; a later launch signals a named
 * auto-reset event and backs off. The owner calls TryAcquire, then StartListening, whose
 * background loop marshals the activation callback to the WPF dispatcher until Dispose stops it
 * and releases the mutex.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BatchTableRecognition.Services;

/// <summary>
/// 单实例管理器 - 确保程序仅有一个实例运行
/// </summary>
internal sealed class SingleInstanceManager : IDisposable
{
    private const string MutexName = "Local\\IxlaRa.TableRecognition.SingleInstance";
    private const string ActivationEventName = "Local\\IxlaRa.TableRecognition.Activate";

    /// <summary>
    /// Second wait handle so Dispose can end the listener loop, which otherwise blocks
    /// indefinitely.
    /// </summary>
    private readonly ManualResetEvent _shutdownEvent = new(false);

    private Mutex? _mutex;
    private EventWaitHandle? _activationEvent;
    private Task? _listenerTask;
    private bool _ownsMutex;

    /// <summary>
    /// 尝试获取单实例锁
    /// </summary>
    /// <returns>如果成功获取锁返回 true，否则返回 false</returns>
    public bool TryAcquire()
    {
        // When createdNew is false another process holds the name and this thread gains no
        // ownership.
        _mutex = new Mutex(true, MutexName, out bool createdNew);

        if (!createdNew)
        {
            using var remoteActivationEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                ActivationEventName);
            // Wakes the owner's listener; auto-reset lets one wait through, then clears.
            remoteActivationEvent.Set();

            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        _ownsMutex = true;
        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        return true;
    }

    /// <summary>
    /// 开始监听激活事件（用于重复启动时激活现有窗口）
    /// </summary>
    /// <param name="activateMainWindow">激活主窗口的回调</param>
    public void StartListening(Action activateMainWindow)
    {
        if (!_ownsMutex || _activationEvent is null || _listenerTask is not null)
        {
            return;
        }

        _listenerTask = Task.Run(() =>
        {
            var waitHandles = new WaitHandle[] { _activationEvent, _shutdownEvent };
            // Index 0 is activation; index 1, shutdown, ends the loop.
            while (WaitHandle.WaitAny(waitHandles) == 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(activateMainWindow);
            }
        });
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        _shutdownEvent.Set();
        // Bounded wait so disposal cannot hang.
        _listenerTask?.Wait(TimeSpan.FromSeconds(1));

        _activationEvent?.Dispose();
        _shutdownEvent.Dispose();

        if (_ownsMutex)
        {
            // ReleaseMutex must run on the thread that acquired it.
            _mutex?.ReleaseMutex();
            _ownsMutex = false;
        }

        _mutex?.Dispose();
    }
}
