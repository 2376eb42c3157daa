using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BatchTableRecognition.Core.OCR.Engines;

/// <summary>
/// Request signing for the vendor APIs that have no client package: Tencent Cloud's
/// TC3-HMAC-SHA256 and the Xfyun HMAC-SHA256 URL signature.
/// </summary>
public static class VendorRequestSigning
{
    /// <summary>
    /// The Authorization header of a Tencent Cloud API 3.0 POST whose signed headers are
    /// content-type and host.
    /// </summary>
    public static string Tc3Authorization(string secretId, string secretKey, string service, string host, string path,
        string contentType, string body, long timestamp)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var canonicalRequest = $"POST\n{path}\n\ncontent-type:{contentType}\nhost:{host}\n\ncontent-type;host\n{Sha256Hex(body)}";
        var scope = $"{date}/{service}/tc3_request";
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{scope}\n{Sha256Hex(canonicalRequest)}";
        // Key chain: "TC3"+SecretKey signs the date, then the service, then "tc3_request".
        var key = Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("TC3" + secretKey), date), service), "tc3_request");
        var signature = Convert.ToHexStringLower(Hmac(key, stringToSign));
        return $"TC3-HMAC-SHA256 Credential={secretId}/{scope}, SignedHeaders=content-type;host, Signature={signature}";
    }

    /// <summary>
    /// The Xfyun request URL: the endpoint plus host, date and a base64 authorization that signs
    /// "host date request-line" with the APISecret.
    /// </summary>
    public static Uri XfyunSignedUrl(Uri endpoint, string apiKey, string apiSecret, DateTimeOffset now)
    {
        var host = endpoint.Authority;
        var date = now.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
        var signature = Convert.ToBase64String(Hmac(Encoding.UTF8.GetBytes(apiSecret),
            $"host: {host}\ndate: {date}\nPOST {endpoint.AbsolutePath} HTTP/1.1"));
        var authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"api_key=\"{apiKey}\", algorithm=\"hmac-sha256\", headers=\"host date request-line\", signature=\"{signature}\""));
        return new Uri($"{endpoint.GetLeftPart(UriPartial.Path)}?host={Uri.EscapeDataString(host)}&date={Uri.EscapeDataString(date)}&authorization={Uri.EscapeDataString(authorization)}");
    }

    private static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
}
