// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows <see cref="ContentDialog"/>s in the <see cref="ContentDialogHost"/> it was given.</summary>
public interface IContentDialogService
{
    void SetDialogHost(ContentDialogHost dialogHost);

    Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
}

public class ContentDialogService : IContentDialogService
{
    private ContentDialogHost? _dialogHost;

    public void SetDialogHost(ContentDialogHost dialogHost)
    {
        ArgumentNullException.ThrowIfNull(dialogHost);
        _dialogHost = dialogHost;
    }

    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        if (_dialogHost is null)
            throw new InvalidOperationException("No dialog host is set; call SetDialogHost first.");
        return dialog.ShowAsync(_dialogHost, cancellationToken);
    }
}
