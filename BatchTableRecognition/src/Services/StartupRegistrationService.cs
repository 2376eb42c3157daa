/*
 * Keeps a per-user Windows autostart entry under the current user's Run key that launches the
 * program with --startup. GetState reads the entry and compares it with the command BuildCommand
 * would write now, so a path left from a moved install shows up as UsesCurrentExecutable false.
 * TrySetEnabled writes or removes the entry. Both catch every exception and return its message
 * instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using BatchTableRecognition;
using License.Core;

namespace BatchTableRecognition.Services;

public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The value name depends on the edition, so a community install and a full install keep
    /// separate entries.
    /// </summary>
    private static readonly string ValueName = ProductEdition.IsCommunity
        ? "IxlaRa.TableRecognition.Community"
        : "IxlaRa.TableRecognition";

    public StartupRegistrationState GetState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                // A missing entry counts as matching the current executable, because there is
                // nothing out of date to rewrite.
                return new StartupRegistrationState(false, true, null);
            }

            return new StartupRegistrationState(
                true,
                string.Equals(value, BuildCommand(), StringComparison.OrdinalIgnoreCase),
                null);
        }
        catch (Exception ex)
        {
            return new StartupRegistrationState(false, false, ex.Message);
        }
    }

    public bool TrySetEnabled(bool enabled, out string? error)
    {
        try
        {
            if (enabled)
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
                key.SetValue(ValueName, BuildCommand(), RegistryValueKind.String);
            }
            else
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
                // Removing a value that is absent, or one under a missing key, still reports
                // success.
                key?.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string BuildCommand()
    {
        var executable = Environment.ProcessPath;
        // When the program is launched through the dotnet host, ProcessPath names dotnet itself,
        // so the assembly path with an .exe extension is used instead.
        if (string.IsNullOrWhiteSpace(executable)
            || Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            executable = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".exe");
        }

        return $"\"{executable}\" --startup";
    }
}

public sealed record StartupRegistrationState(bool Enabled, bool UsesCurrentExecutable, string? Error);
