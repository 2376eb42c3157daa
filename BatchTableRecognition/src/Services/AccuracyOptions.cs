using System.Text.Json;

namespace BatchTableRecognition.Services;

/// <summary>
/// Accuracy check settings: the master switch and, per cloud provider, the user's consent to send
/// cell crops there for a second reading. Everything is off until the user turns it on.
/// </summary>
public sealed record AccuracyOptions
{
    public bool Enabled { get; init; }
    public bool AllowBaidu { get; init; }
    public bool AllowTencent { get; init; }
    public bool AllowXfyun { get; init; }
}

/// <summary>
/// Keeps <see cref="AccuracyOptions"/> in accuracy.json beside the UI language preference.
/// </summary>
public static class AccuracyOptionsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaRa", "Settings", "accuracy.json");

    /// <summary>A missing, oversized or unreadable file gives the defaults (all off).</summary>
    public static AccuracyOptions Load()
    {
        try
        {
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > 4096)
                return new AccuracyOptions();
            return JsonSerializer.Deserialize<AccuracyOptions>(File.ReadAllText(FilePath)) ?? new AccuracyOptions();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AccuracyOptions();
        }
    }

    /// <summary>Writes a temporary file and moves it over the old one; throws IOException or UnauthorizedAccessException.</summary>
    public static void Save(AccuracyOptions options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(options));
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
