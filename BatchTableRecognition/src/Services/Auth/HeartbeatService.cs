using System.ComponentModel;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;

namespace BatchTableRecognition.Services.Auth;

/// <summary>
/// While a user is signed in, reports this device to the account server and picks up the account
/// snapshot (AccountContractService publishes it), at the time the server names for the next beat.
/// It waits while signed out, beats at once when a sign-in happens, and stops when disposed.
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
    private readonly AccountContractService _accounts;
    private readonly IUserService _users;
    private readonly DeviceIdentityService _device;
    private readonly CancellationTokenSource _stop = new();
    private CancellationTokenSource _wake = new();
    private int _started;

    public HeartbeatService(AccountContractService accounts, IUserService users, DeviceIdentityService device)
    {
        _accounts = accounts; _users = users; _device = device;
    }

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _users.PropertyChanged += OnUserChanged;
        _ = RunAsync(_stop.Token);
    }

    private async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Taken before the state is read, so a sign-in from here on cuts the wait short.
            var wake = Volatile.Read(ref _wake).Token;
            var delay = Timeout.InfiniteTimeSpan;
            if (_users.IsLoggedIn)
            {
                var result = await _accounts.HeartbeatAsync(_device.DeviceName);
                delay = result.Success && result.Data is not null
                    ? Clamp(result.Data.NextHeartbeatAt - DateTime.UtcNow)
                    : RetryInterval;
            }
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop, wake);
            try { await Task.Delay(delay, wait.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private static TimeSpan Clamp(TimeSpan delay) =>
        delay < MinInterval ? MinInterval : delay > MaxInterval ? MaxInterval : delay;

    private void OnUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IUserService.IsLoggedIn) || !_users.IsLoggedIn) return;
        Interlocked.Exchange(ref _wake, new CancellationTokenSource()).Cancel();
    }

    public void Dispose()
    {
        _users.PropertyChanged -= OnUserChanged;
        _stop.Cancel();
    }
}
