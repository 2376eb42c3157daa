namespace BatchTableRecognition.Services.Network;

/// <summary>
/// A stable identity for this installation: a random id created once and kept in device.id next to
/// login.dat, and the machine name as the device's display name.
/// </summary>
public sealed class DeviceIdentityService
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchTableRecognition", "device.id");
    private readonly Lazy<string> _deviceId = new(LoadOrCreate);

    public string DeviceId => _deviceId.Value;
    public string DeviceName => Environment.MachineName;

    private static string LoadOrCreate()
    {
        try
        {
            if (File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() is { Length: 32 } stored)
                return stored;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, id);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return id;
    }
}
