/*
 * Shows the outcome of a duplicate-image scan to the user and posts short toast messages. The
 * constructor pulls the content dialog and snackbar services from the application's service
 * container, so an instance can only be created once App.Services is set up with both registered.
 * ShowAuditAsync stacks a localized summary above a scrollable list built by BuildGroupList. It
 * then waits for the user to press one of three buttons and returns that choice for the caller to
 * act on. The button captions depend on whether the scan ran before processing started.
 */
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using TextBlock = Wpf.Ui.Controls.TextBlock;

namespace BatchTableRecognition.Services;

public sealed class DuplicateAuditService
{
    private readonly IContentDialogService _dialogService;
    private readonly ISnackbarService _snackbarService;

    public DuplicateAuditService()
    {
        // GetRequiredService throws if a service is not registered, so construction fails at once
        // rather than on the first dialog or toast.
        _dialogService = App.Services.GetRequiredService<IContentDialogService>();
        _snackbarService = App.Services.GetRequiredService<ISnackbarService>();
    }

    public void ToastWarning(string message)
    {
        // Warnings use the caution style and stay for five seconds, while success toasts below
        // stay for three.
        _snackbarService.Show(LocalizationService.Current["Ui.AppDialogService.ToastWarning.Text01"], message, ControlAppearance.Caution,
            new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(5));
    }

    public void ToastSuccess(string message)
    {
        _snackbarService.Show(LocalizationService.Current["Ui.AppDialogService.Success.Text01"], message, ControlAppearance.Success,
            new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
    }

    public async Task<ContentDialogResult> ShowAuditAsync(IReadOnlyList<DuplicateGroup> groups, int totalFiles, bool beforeStart)
    {
        // The summary is filled with the total file count, the number of groups and the number of
        // files across all groups. For example, two groups of 2 and 3 files give 5.
        var info = new TextBlock
        {
            Text = LocalizationService.Current.Format("Ui.DuplicateAuditService.ShowAuditAsync.Text01", new (string, object)[] { ("p0", totalFiles), ("p1", groups.Count), ("p2", groups.Sum(g => g.Members.Count)) }) + LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text02"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The height is capped at 280 so a long list scrolls inside the dialog instead of
        // stretching it. Horizontal scrolling is off so that text wraps.
        var scroll = new ScrollViewer
        {
            MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = BuildGroupList(groups)
        };

        var stackPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        stackPanel.Children.Add(info);
        stackPanel.Children.Add(scroll);

        // The primary, secondary and close captions each come from one of two keys depending on
        // beforeStart. The returned ContentDialogResult tells the caller which button was pressed.
        var dialog = new ContentDialog
        {
            Title = LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text03"],
            Content = stackPanel,
            PrimaryButtonText = beforeStart ? LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text04"] : LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text05"],
            SecondaryButtonText = beforeStart ? LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text06"] : LocalizationService.Current["Ui.DuplicateAuditService.ShowAuditAsync.Text07"],
            CloseButtonText = beforeStart ? LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"] : LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        };

        // Passing CancellationToken.None means only the user's button choice ends the dialog.
        return await _dialogService.ShowAsync(dialog, CancellationToken.None);
    }

    private static UIElement BuildGroupList(IReadOnlyList<DuplicateGroup> groups)
    {
        // Builds one block per group in the given order: a bold header with the group's index and
        // summary, followed by one row per member.
        var panel = new StackPanel();
        foreach (var group in groups)
        {
            var groupPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            groupPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.Current.Format("Ui.DuplicateAuditService.BuildGroupList.Text01", new (string, object)[] { ("p0", group.Index), ("p1", group.Summary) }),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            foreach (var member in group.Members)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                // The auto-width column holds the thumbnail, and the remaining width goes to the
                // name and note.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                // The thumbnail is fixed at 32 by 32, and UniformToFill crops it to that square
                // instead of distorting it.
                var image = new Image
                {
                    Width = 32,
                    Height = 32,
                    Margin = new Thickness(0, 0, 8, 0),
                    Stretch = Stretch.UniformToFill,
                    Source = member.File.Thumbnail
                };

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
                nameRow.Children.Add(new TextBlock { Text = member.File.FileName!, TextTrimming = TextTrimming.CharacterEllipsis });
                // Only the group's first member gets the extra label. Groups from
                // DuplicateChecker.Scan list members in input order, so for those groups this is
                // the earliest file.
                if (ReferenceEquals(member, group.Members[0]))
                {
                    // The secondary text brush is looked up from application resources, and the
                    // as-cast leaves Foreground null if that resource is not a Brush.
                    nameRow.Children.Add(new TextBlock { Text = LocalizationService.Current["Ui.DuplicateAuditService.BuildGroupList.Text02"], Margin = new Thickness(6, 0, 0, 0), FontSize = 11, Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush });
                }
                info.Children.Add(nameRow);
                // The member's note sits under the name in smaller secondary text and wraps.
                info.Children.Add(new TextBlock
                {
                    Text = member.Note,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush
                });

                Grid.SetColumn(image, 0);
                Grid.SetColumn(info, 1);
                row.Children.Add(image);
                row.Children.Add(info);
                groupPanel.Children.Add(row);
            }

            panel.Children.Add(groupPanel);
        }

        return panel;
    }
}
