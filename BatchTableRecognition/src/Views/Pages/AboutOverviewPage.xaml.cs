/*
 * Code-behind for an About page that, on construction, binds an update badge's visibility and
 * tooltip to the MainViewModel taken from the app's service container and shows the executing
 * assembly's version. Its button handlers navigate within the app, resolve services to show the
 * privacy policy or run an update check, or hand a URL, folder or mailto link to the shell.
 * Contact values are copied to the clipboard, and a dialog reports success or failure. If opening
 * the mail client throws, a dialog shows the address instead.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Updates;
using BatchTableRecognition.ViewModels;
using Wpf.Ui;

namespace BatchTableRecognition.Views.Pages;

public partial class AboutOverviewPage
{
    private const string SupportEmail = "support@vendor.example";

    public AboutOverviewPage()
    {
        InitializeComponent();
        var viewModel = App.Services.GetRequiredService<MainViewModel>();
        // Setting Source makes these bindings follow the view model instance resolved here rather
        // than the page's DataContext, and BooleanToVisibilityConverter maps false to Collapsed so
        // the badge takes no space when no update exists.
        UpdateBadge.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(MainViewModel.HasAvailableUpdate))
        {
            Source = viewModel,
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });
        UpdateBadge.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(MainViewModel.AvailableUpdateVersion)) { Source = viewModel });
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = LocalizationService.Current.Format("About.Version",
            ("version", version?.ToString(3) ?? LocalizationService.Current["About.Unknown"]));
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e)
    {
        App.Services.GetRequiredService<INavigationService>().Navigate(typeof(HelpOverviewPage));
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal("https://vendor.example");
    }

    private void OpenPrivacy_Click(object sender, RoutedEventArgs e)
    {
        App.Services.GetRequiredService<PrivacyPolicyService>().Show(false);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaRa", "Logs");
        // CreateDirectory does nothing when the folder already exists, and it gives the shell a
        // real path to open even before any log has been written.
        Directory.CreateDirectory(directory);
        OpenExternal(directory);
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.GetRequiredService<UpdateManifestService>().CheckNowAsync();
    }

    private async void SendSupportEmail_Click(object sender, RoutedEventArgs e)
    {
        await OpenSupportEmailAsync();
    }

    private async void SupportEmail_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marking the event handled stops further processing of the link click, and the mailto
        // link is opened by OpenSupportEmailAsync instead.
        e.Handled = true;
        await OpenSupportEmailAsync();
    }

    private async Task OpenSupportEmailAsync()
    {
        try
        {
            // The subject is built from the version text already on screen and escaped with
            // EscapeDataString, so spaces and reserved characters survive inside the mailto query.
            var subject = Uri.EscapeDataString(LocalizationService.Current.Format("About.FeedbackSubject",
                ("version", VersionText.Text)));
            OpenExternal($"mailto:{SupportEmail}?subject={subject}");
        }
        catch (Exception)
        {
            // Any exception, for example Process.Start throwing when no mail handler is
            // registered, falls back to an informational dialog that contains the address.
            await new AppDialogService().Info(LocalizationService.Current.Format(
                "About.EmailUnavailable", ("email", SupportEmail)),
                LocalizationService.Current["About.Contact"]);
        }
    }

    private async void CopySupportEmail_Click(object sender, RoutedEventArgs e)
    {
        await CopyContactAsync(SupportEmail, LocalizationService.Current["About.EmailCopied"]);
    }

    private async void CopySupportGroup_Click(object sender, RoutedEventArgs e)
    {
        await CopyContactAsync("1000000000", LocalizationService.Current["About.GroupCopied"]);
    }

    private static async Task CopyContactAsync(string value, string message)
    {
        try
        {
            // Clipboard.SetText can throw an ExternalException when the clipboard cannot be
            // opened; that case shows an error dialog and returns before the success message.
            Clipboard.SetText(value);
        }
        catch (ExternalException)
        {
            await new AppDialogService().Error(LocalizationService.Current["About.ClipboardUnavailable"], LocalizationService.Current["About.CopyFailed"]);
            return;
        }
        await new AppDialogService().Success(message);
    }

    private static void OpenExternal(string target)
    {
        // UseShellExecute lets the shell pick the handler for a URL, folder path or mailto target
        // instead of trying to start it as an executable.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
