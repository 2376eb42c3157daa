/*
 * Picks the manifest address. A non-blank environment value comes first. Next is the first line
 * that is not blank and not '#'-prefixed in update-manifest-url.txt, looked up in the application
 * directory and then the user update directory. The fixed default comes last. A file that cannot
 * be read is skipped silently. The chosen value is trimmed but not checked as a URL.
 */
using System.IO;

namespace BatchTableRecognition.Services.Updates;

internal static class UpdateManifestLocation
{
    public static string Resolve(string? fromEnvironment, string applicationDirectory,
        string userUpdateDirectory)
    {
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment.Trim();
        }
        foreach (var directory in new[] { applicationDirectory, userUpdateDirectory })
        {
            try
            {
                var path = Path.Combine(directory, "update-manifest-url.txt");
                if (!File.Exists(path))
                {
                    continue;
                }
                var url = File.ReadLines(path).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line) &&
                    !line.TrimStart().StartsWith('#'));
                if (!string.IsNullOrWhiteSpace(url))
                {
                    return url.Trim();
                }
            }
            catch
            {
            }
        }
        return "https://updates.example/manifest/stable.json";
    }
}
