using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatchTableRecognition.Services.Auth;

/// <summary>
/// The signed-in state for this process. IsLoggedIn is stored, not derived from the token: an offline
/// session has an empty token and is still signed in. Logout leaves the stored login to the caller.
/// </summary>
public sealed class UserService : ObservableObject, IUserService
{
    private readonly object _gate = new();
    private UserInfo? _currentUser;
    private string? _token;
    private DateTime _expireTime;
    private bool _isLoggedIn;

    public UserInfo? CurrentUser => _currentUser;
    public string? Token => _token;
    public DateTime ExpireTime => _expireTime;
    public bool IsLoggedIn => _isLoggedIn;

    public void SetLoginState(UserInfo user, string token, DateTime expireTime) => Apply(user, token, expireTime, true);

    public void Logout() => Apply(null, null, default, false);

    private void Apply(UserInfo? user, string? token, DateTime expireTime, bool loggedIn)
    {
        lock (_gate)
        {
            _currentUser = user; _token = token; _expireTime = expireTime; _isLoggedIn = loggedIn;
        }
        OnPropertyChanged(nameof(Token));
        OnPropertyChanged(nameof(ExpireTime));
        OnPropertyChanged(nameof(CurrentUser));
        OnPropertyChanged(nameof(IsLoggedIn));
    }
}
