/*
 * Observable user profile for data binding, where Id is a plain property that raises no
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace BatchTableRecognition.Models.User;

public partial class UserInfo : ObservableObject
{
    public int Id { get; set; }

    /// <summary>
    /// Assign values through the generated properties, because writing these public fields directly
    /// raises no change notification.
    /// </summary>
    [ObservableProperty]
    public string publicId = string.Empty;
    [ObservableProperty]
    public string userName = string.Empty;
    [ObservableProperty]
    public string email = string.Empty;
    [ObservableProperty]
    public string avatarPath = string.Empty;
    [ObservableProperty]
    public bool isVip = false;
    [ObservableProperty]
    public int remainCount = 0;
    [ObservableProperty]
    public bool cloudSyncEnabled = false;
}
