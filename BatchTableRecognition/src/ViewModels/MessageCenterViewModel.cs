/*
 * Keeps a UI-bound list of announcement history entries and an unread count in step with an
 * announcement history service. The constructor subscribes to the service's Changed event, and
 * each change runs RefreshAsync. RefreshAsync reads all entries, counts the unread ones, then
 * replaces the collection and count on the UI dispatcher. The commands only forward read-marking
 * to the service; the view model's own state changes only inside RefreshAsync. Opening details
 * also marks the entry read and launches its link through the shell.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BatchTableRecognition.Models.Update;
using BatchTableRecognition.Services.Updates;
using BatchTableRecognition.Localization;
using CommunityToolkit.Mvvm.Input;

namespace BatchTableRecognition.ViewModels;

public partial class MessageCenterViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly AnnouncementHistoryService _historyService;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasUnread))]
    private int unreadCount;

    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Raised only when the Messages property itself is replaced, not when items are added or
    /// removed.
    /// </summary>
    public bool HasMessages => Messages.Count > 0;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasMessages))]
    private ObservableCollection<AnnouncementHistoryEntry> messages = new();

    public MessageCenterViewModel(AnnouncementHistoryService historyService)
    {
        _historyService = historyService;
        _historyService.Changed += HistoryService_Changed;
    }

    public async Task RefreshAsync()
    {
        var messages = await _historyService.GetAllAsync();
        var unreadCount = messages.Count(message => !message.IsRead);
        // After the awaited read, execution may continue off the UI thread, so bound properties
        // are set through the dispatcher.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // A new collection is assigned instead of mutating the old one, so HasMessages gets
            // its change notification.
            Messages = new ObservableCollection<AnnouncementHistoryEntry>(messages);
            UnreadCount = unreadCount;
        });
    }

    [RelayCommand]
    private Task MarkReadAsync(AnnouncementHistoryEntry? message) => message is null
        ? Task.CompletedTask
        : _historyService.MarkReadAsync(message.Id);

    [RelayCommand]
    private Task MarkAllReadAsync() => _historyService.MarkAllReadAsync();

    [RelayCommand]
    private async Task OpenDetailsAsync(AnnouncementHistoryEntry? message)
    {
        if (message is null) return;
        await _historyService.MarkReadAsync(message.Id);
        // Only absolute https links are launched; a relative link or an http link returns here,
        // after the entry has already been marked read.
        if (!Uri.TryCreate(message.DisplayUrl, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Event handlers must be async void, so the catch keeps a failed refresh from escaping to the
    /// dispatcher.
    /// </summary>
    private async void HistoryService_Changed(object? sender, EventArgs e)
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
        }
    }
}
