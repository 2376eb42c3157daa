/*
 * Help page whose two buttons use the application service container: one navigates to
 * SettingsWindow through the navigation service, and the other awaits an immediate update check.
 */
using System.Windows;
using System.Windows.Controls;
using BatchTableRecognition.Services.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Views.Pages;

public partial class HelpOverviewPage : Page
{
    public HelpOverviewPage()
    {
        InitializeComponent();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        App.Services.GetRequiredService<Wpf.Ui.INavigationService>().Navigate(typeof(SettingsWindow));
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.GetRequiredService<UpdateManifestService>().CheckNowAsync();
    }
}
