using System.Security.Cryptography;
using System.Text;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services.Interfaces;
using Newtonsoft.Json;

namespace BatchTableRecognition.Services.Auth;

/// <summary>
/// Keeps the login (tokens, expiries and user) in login.dat under the user's local app data,
/// encrypted with DPAPI for the current Windows user.
/// </summary>
public sealed class LoginStorageService : ILoginStorageService
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchTableRecognition", "login.dat");
    private static readonly JsonSerializerSettings JsonSettings = new() { DateTimeZoneHandling = DateTimeZoneHandling.Utc };

    public void Save(LoginCache cache)
    {
        var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cache, JsonSettings));
        var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    /// <summary>A missing, unreadable or undecryptable file reads as no stored login.</summary>
    public LoginCache? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<LoginCache>(Encoding.UTF8.GetString(plain), JsonSettings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
