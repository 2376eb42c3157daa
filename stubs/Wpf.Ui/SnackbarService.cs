// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows short notices in the <see cref="SnackbarPresenter"/> it was given.</summary>
public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
    {
        ArgumentNullException.ThrowIfNull(contentPresenter);
        _presenter = contentPresenter;
    }

    /// <summary>
    /// The appearance argument is ignored in this stub, which shows only the icon and the title and
    /// message as plain text; WPF-UI uses it to style the snackbar it shows.
    /// </summary>
    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        if (_presenter is null)
            throw new InvalidOperationException("No snackbar presenter is set; call SetSnackbarPresenter first.");

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
            panel.Children.Add(icon);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = title + Environment.NewLine + message, Margin = new Thickness(8, 0, 0, 0) });
        var presenter = _presenter;
        presenter.Content = panel;

        var timer = new DispatcherTimer(DispatcherPriority.Normal, presenter.Dispatcher) { Interval = timeout };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(presenter.Content, panel))
                presenter.Content = null;
        };
        timer.Start();
    }
}
