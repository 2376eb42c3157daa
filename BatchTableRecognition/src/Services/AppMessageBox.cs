using System.Windows;

namespace BatchTableRecognition.Services;

/// <summary>
/// The program's message box: the system one, owned by the main window once it is shown.
/// </summary>
public static class AppMessageBox
{
    public static MessageBoxResult Show(string text, string caption,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None) =>
        Application.Current?.MainWindow is { IsLoaded: true } owner
            ? MessageBox.Show(owner, text, caption, button, icon)
            : MessageBox.Show(text, caption, button, icon);
}
