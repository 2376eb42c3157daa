/*
 * Shows the privacy policy dialog and, when acceptance is required and given, stores the current
 * policy version in user settings so later checks can compare it.
 */
using System.Windows;

namespace BatchTableRecognition.Services;

/// <summary>
/// 隐私政策版本及确认对话框。
/// </summary>
public sealed class PrivacyPolicyService
{
    public const string CurrentVersion = "2026-10-16.1";
    public const string FullPolicyUrl = "https://policy.example/privacy.html";

    /// <summary>
    /// An exact ordinal match means any change to CurrentVersion makes an earlier acceptance count
    /// as missing.
    /// </summary>
    public bool HasAcceptedCurrentVersion =>
        string.Equals(Properties.Settings.Default.PrivacyPolicyAcceptedVersion, CurrentVersion, StringComparison.Ordinal);

    public bool Show(bool requireAcceptance)
    {
        var window = new Views.PrivacyPolicyWindow(requireAcceptance);
        var owner = Application.Current?.MainWindow;
        if (owner is not null && owner.IsLoaded)
        {
            window.Owner = owner;
        }

        var accepted = window.ShowDialog() == true;
        // A view-only showing returns the dialog result without saving anything.
        if (accepted && requireAcceptance)
        {
            Properties.Settings.Default.PrivacyPolicyAcceptedVersion = CurrentVersion;
            Properties.Settings.Default.Save();
        }

        return accepted;
    }
}
