/*
 * Appends recognition failures to a per-user log with timestamp, stage, assembly version, OS and
 * process architecture, and offers a check that walks an exception chain for native library load
 * errors. A shared lock serializes the size-based rollover and the append.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BatchTableRecognition.Services;

/// <summary>识别路径诊断。日志记录异常及版本、系统和架构信息。</summary>
internal static class RecognitionDiagnostics
{
    /// <summary>
    /// Shared by every Write call so concurrent failures cannot interleave rollover and append.
    /// </summary>
    private static readonly object Gate = new();

    internal static bool IsNativeLoadFailure(Exception exception)
    {
        // Walks the InnerException chain, so a native load error wrapped inside another exception
        // is still detected.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                return true;
            }
        }

        return false;
    }

    internal static void Write(string stage, Exception exception)
    {
        try
        {
            lock (Gate)
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxlaRa",
                    "Logs");
                Directory.CreateDirectory(root);
                string target = Path.Combine(root, "recognition.log");
                // Past 1 MiB the log is renamed to the previous file, overwriting any older one,
                // so at most two log files exist.
                if (File.Exists(target) && new FileInfo(target).Length > 1_048_576L)
                {
                    File.Move(target, Path.Combine(root, "recognition.previous.log"), true);
                }

                // The exception's ToString output, including its stack trace, follows the header
                // line.
                File.AppendAllText(target,
                    $"[{DateTimeOffset.Now:O}] {stage}; " +
                    $"version={typeof(ImageService).Assembly.GetName().Version}; " +
                    $"os={Environment.OSVersion}; " +
                    $"architecture={RuntimeInformation.ProcessArchitecture}{Environment.NewLine}{exception}{Environment.NewLine}");
            }
        }
        catch
        {
            // Never turn diagnostics into a new failure.
        }
    }
}
