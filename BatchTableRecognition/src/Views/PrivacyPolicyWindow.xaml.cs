/*
 * Shows the privacy policy window in one of two modes. In acceptance mode the user sees Accept and
 * Decline, which report the choice through DialogResult. Otherwise only a Close button is visible,
 * and a link opens the full policy externally.
 */
using System.Diagnostics;
using System.Windows;
using BatchTableRecognition.Localization;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views;

public partial class PrivacyPolicyWindow : FluentWindow
{
    public PrivacyPolicyWindow(bool requireAcceptance)
    {
        InitializeComponent();
        // The current policy version is passed as both p0 and p1 for the localized text.
        PolicyVersionText.Text = LocalizationService.Current.Format("Ui.PrivacyPolicyWindow.Text.Text01", ("p0", Services.PrivacyPolicyService.CurrentVersion), ("p1", Services.PrivacyPolicyService.CurrentVersion));
        DeclineButton.Visibility = requireAcceptance ? Visibility.Visible : Visibility.Collapsed;
        AcceptButton.Visibility = requireAcceptance ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Visibility = requireAcceptance ? Visibility.Collapsed : Visibility.Visible;
    }

    void Accept_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return true. This works only
        // when the window was opened modally with ShowDialog.
        DialogResult = true;
    }

    void Decline_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }

    void Close_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    void OpenFullPolicy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // UseShellExecute makes the operating system open the URL in its default handler instead
        // of starting it as an executable.
        Process.Start(new ProcessStartInfo(Services.PrivacyPolicyService.FullPolicyUrl) { UseShellExecute = true });
    }
}
