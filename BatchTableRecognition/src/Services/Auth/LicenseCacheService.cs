using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.User;
using Newtonsoft.Json;

namespace BatchTableRecognition.Services.Auth;

/// <summary>
/// The verified offline licence cache (license.dat beside login.dat, DPAPI-protected). A licence is
/// the server's token <c>base64url(account JSON) "." base64url(RSA-SHA256 signature)</c> under the key
/// named by KeyId. Only the signed account is ever handed out, bound to its user and valid until
/// ExpiresAt plus the offline grace days; anything that cannot be verified is refused.
/// </summary>
public sealed class LicenseCacheService
{
    /// <summary>
    /// The server's licence-signing public keys (PEM) by key id. None ships with this source, so
    /// every licence is refused and no offline entitlement can be granted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedKeys = new Dictionary<string, string>();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchTableRecognition", "license.dat");
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    public bool SaveVerified(AccountSnapshot account, string? userId, out string error)
    {
        if (!Verify(account.License, userId, out _, out error)) return false;
        try
        {
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(account.License, JsonSettings));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Loads the cached licence; <paramref name="expectedUserId"/> null skips the user check.</summary>
    public bool TryLoad(string? expectedUserId, out AccountSnapshot? account, out string error)
    {
        account = null;
        LicenseSnapshot? license;
        try
        {
            license = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<LicenseSnapshot>(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)), JsonSettings)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            license = null;
        }
        if (license is null)
        {
            error = LocalizationService.Current["Ui.LicenseCacheService.TryLoad.Text01"];
            return false;
        }
        if (!Verify(license, expectedUserId, out var signed, out error)) return false;
        signed!.License.Token = license.Token;
        signed.License.KeyId = license.KeyId;
        signed.License.IsOffline = true;
        account = signed;
        return true;
    }

    private static bool Verify(LicenseSnapshot license, string? expectedUserId, out AccountSnapshot? signed, out string error)
    {
        signed = null;
        error = LocalizationService.Current["Ui.LicenseCacheService.Verify.Text01"];
        var parts = license.Token?.Split('.') ?? [];
        if (parts.Length != 2 || license.KeyId is null || !TrustedKeys.TryGetValue(license.KeyId, out var pem))
            return false;
        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            if (!rsa.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;
            signed = JsonConvert.DeserializeObject<AccountSnapshot>(Encoding.UTF8.GetString(payload), JsonSettings);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or JsonException)
        {
            return false;
        }
        if (signed is null) return false;
        if (expectedUserId is not null && signed.User.Id != expectedUserId)
        {
            error = LocalizationService.Current["Ui.LicenseCacheService.Verify.Text02"];
            return false;
        }
        if (signed.License.ExpiresAt is not { } expiresAt || expiresAt.AddDays(Math.Max(0, signed.License.OfflineGraceDays)) <= DateTime.UtcNow)
        {
            error = LocalizationService.Current["Ui.LicenseCacheService.Verify.Text03"];
            return false;
        }
        return true;
    }
}
