// Stands in for the three cloud OCR vendors the program calls with the user's own keys:
//   /baidu   Baidu AI OCR: OAuth token, then general and accurate recognition (form posts with access_token);
//   /tencent Tencent Cloud OCR API 3.0: GeneralBasicOCR and GeneralAccurateOCR, TC3-HMAC-SHA256 signed;
//   /xfyun   Xfyun general text recognition (sf8e6aca1), a POST whose URL carries an HMAC-SHA256 signature.
// Each checks the caller's keys and signature as the vendor does and answers in the vendor's own shape, with
// the lines ImageTextReader reads from the uploaded image. The keys it accepts are its own configuration
// (section VendorOcr, e.g. the environment variable VendorOcr__Tencent__SecretKey), with fixed test values.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalServices;

/// <summary>The keys the vendor stand-ins accept.</summary>
public sealed record VendorOcrKeys(string BaiduApiKey, string BaiduSecretKey, string TencentSecretId, string TencentSecretKey,
    string XfyunAppId, string XfyunApiKey, string XfyunApiSecret)
{
    public static VendorOcrKeys From(IConfiguration configuration)
    {
        string Read(string key, string fallback) => configuration["VendorOcr:" + key] is { Length: > 0 } value ? value : fallback;
        return new(Read("Baidu:ApiKey", "local-baidu-api-key"), Read("Baidu:SecretKey", "local-baidu-secret-key"),
            Read("Tencent:SecretId", "AKIDlocaltencentsecretid"), Read("Tencent:SecretKey", "local-tencent-secret-key"),
            Read("Xfyun:AppId", "localapp"), Read("Xfyun:ApiKey", "local-xfyun-api-key"), Read("Xfyun:ApiSecret", "local-xfyun-api-secret"));
    }
}

public static class VendorOcr
{
    private static readonly JsonSerializerOptions Exact = new() { PropertyNamingPolicy = null };
    private static readonly ConcurrentDictionary<string, DateTimeOffset> BaiduTokens = new();

    public static void MapVendorOcr(this WebApplication app)
    {
        var keys = VendorOcrKeys.From(app.Configuration);
        app.MapMethods("/baidu/oauth/2.0/token", ["GET", "POST"], (HttpRequest request) => BaiduToken(request, keys));
        app.MapPost("/baidu/rest/2.0/ocr/v1/{mode:regex(^(general|accurate)$)}", BaiduRecognize);
        app.MapPost("/tencent", (HttpRequest request) => TencentRecognize(request, keys));
        app.MapPost("/xfyun/v1/private/sf8e6aca1", (HttpRequest request) => XfyunRecognize(request, keys));
    }

    private static IResult BaiduToken(HttpRequest request, VendorOcrKeys keys)
    {
        var query = request.Query;
        if (query["grant_type"] != "client_credentials")
            return Results.Json(new { error = "unsupported_grant_type", error_description = "The authorization grant type is not supported" }, Exact, statusCode: 400);
        if (query["client_id"] != keys.BaiduApiKey)
            return Results.Json(new { error = "invalid_client", error_description = "unknown client id" }, Exact, statusCode: 401);
        if (query["client_secret"] != keys.BaiduSecretKey)
            return Results.Json(new { error = "invalid_client", error_description = "Client authentication failed" }, Exact, statusCode: 401);
        const int lifetime = 2592000;
        var token = $"24.{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}.{lifetime}.{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        BaiduTokens[token] = DateTimeOffset.UtcNow.AddSeconds(lifetime);
        // brain_all_scope tells the SDK to send the token rather than sign each request.
        return Results.Json(new { access_token = token, expires_in = lifetime, scope = "public brain_all_scope", session_key = "", session_secret = "" }, Exact);
    }

    private static async Task<IResult> BaiduRecognize(HttpRequest request)
    {
        static IResult Error(int code, string message) => Results.Json(new { error_code = code, error_msg = message, log_id = LogId() }, Exact);

        // Only tokens are issued here, and every accepted key pair gets one with brain_all_scope, so the SDK
        // signs a request with its keys (bce-auth-v1) only after its key pair was refused: IAM refuses it too.
        var token = request.Query["access_token"].ToString();
        if (token.Length == 0)
            return request.Headers.Authorization.ToString().StartsWith("bce-auth-v1/", StringComparison.Ordinal)
                ? Error(14, "IAM Certification failed")
                : Error(110, "Access token invalid or no longer valid");
        if (!BaiduTokens.TryGetValue(token, out var expires))
            return Error(110, "Access token invalid or no longer valid");
        if (expires < DateTimeOffset.UtcNow)
            return Error(111, "Access token expired");

        var form = await request.ReadFormAsync();
        var image = form["image"].ToString();
        if (image.Length == 0)
            return Error(216101, "not enough param");
        var lines = await Read(image);
        if (lines is null)
            return Error(216201, "image format error");
        // The probability is fixed: average and min are both the line's single score and variance
        // is always 0, whereas Baidu works these out over the characters of each line.
        return Results.Json(new
        {
            log_id = LogId(),
            words_result_num = lines.Count,
            words_result = lines.Select(l => new
            {
                words = l.Text,
                location = new { left = l.X, top = l.Y, width = l.Width, height = l.Height },
                probability = new { average = l.Confidence, min = l.Confidence, variance = 0.0 },
            }),
        }, Exact);
    }

    private static async Task<IResult> TencentRecognize(HttpRequest request, VendorOcrKeys keys)
    {
        var requestId = Guid.NewGuid().ToString();
        IResult Error(string code, string message) => Results.Json(new { Response = new { Error = new { Code = code, Message = message }, RequestId = requestId } }, Exact);

        var action = request.Headers["X-TC-Action"].ToString();
        if (action is not ("GeneralBasicOCR" or "GeneralAccurateOCR"))
            return Error("InvalidAction", $"The action `{action}` is not supported.");

        // Authorization: TC3-HMAC-SHA256 Credential=<id>/<date>/<service>/tc3_request, SignedHeaders=<a;b>, Signature=<hex>
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("TC3-HMAC-SHA256 ", StringComparison.Ordinal))
            return Error("AuthFailure.InvalidAuthorization", "The Authorization header is not valid.");
        var parts = authorization["TC3-HMAC-SHA256 ".Length..].Split(',', StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var credential = parts.GetValueOrDefault("Credential", "").Split('/');
        var signedHeaders = parts.GetValueOrDefault("SignedHeaders", "");
        if (credential.Length != 4 || credential[3] != "tc3_request" || signedHeaders.Length == 0 || !parts.ContainsKey("Signature"))
            return Error("AuthFailure.InvalidAuthorization", "The Authorization header is not valid.");
        if (!long.TryParse(request.Headers["X-TC-Timestamp"], out var timestamp)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
            return Error("AuthFailure.SignatureExpire", "The signature has expired; check the timestamp.");
        if (credential[0] != keys.TencentSecretId)
            return Error("AuthFailure.SecretIdNotFound", "The SecretId is not found.");

        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var body = buffer.ToArray();
        var date = credential[1];
        var headers = string.Concat(signedHeaders.Split(';').Select(name =>
            $"{name}:{request.Headers[name].ToString().Trim().ToLowerInvariant()}\n"));
        var canonical = $"POST\n{request.Path}\n{request.QueryString.Value?.TrimStart('?')}\n{headers}\n{signedHeaders}\n{Convert.ToHexStringLower(SHA256.HashData(body))}";
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{date}/{credential[2]}/tc3_request\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";
        var key = Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("TC3" + keys.TencentSecretKey), date), credential[2]), "tc3_request");
        if (Convert.ToHexStringLower(Hmac(key, stringToSign)) != parts["Signature"])
            return Error("AuthFailure.SignatureFailure", "The provided credentials could not be validated. Please check your signature is correct.");

        string? imageBase64;
        try
        {
            imageBase64 = JsonNode.Parse(body)?["ImageBase64"]?.GetValue<string>();
        }
        catch (JsonException)
        {
            return Error("InvalidParameter", "The request body is not valid JSON.");
        }
        // Only ImageBase64 is read, so a request that names its image by ImageUrl is refused here,
        // although Tencent's GeneralBasicOCR and GeneralAccurateOCR also accept an image URL.
        if (string.IsNullOrEmpty(imageBase64))
            return Error("InvalidParameterValue.InvalidParameterValueLimit", "ImageBase64 or ImageUrl is required.");
        var lines = await Read(imageBase64);
        if (lines is null)
            return Error("FailedOperation.ImageDecodeFailed", "Image decode failed.");
        if (lines.Count == 0)
            return Error("FailedOperation.ImageNoText", "No text found in the image.");
        // Angel is always 0.0 and every line gets paragraph 1 in AdvancedInfo, whereas Tencent
        // reports the image's rotation angle and the line's actual paragraph number.
        return Results.Json(new
        {
            Response = new
            {
                TextDetections = lines.Select(l => new
                {
                    DetectedText = l.Text,
                    Confidence = (int)Math.Round(l.Confidence * 100),
                    Polygon = Corners(l).Select(c => new { X = c.X, Y = c.Y }),
                    ItemPolygon = new { X = l.X, Y = l.Y, Width = l.Width, Height = l.Height },
                    AdvancedInfo = "{\"Parag\":{\"ParagNo\":1}}",
                }),
                Angel = 0.0,
                RequestId = requestId,
            },
        }, Exact);
    }

    private static async Task<IResult> XfyunRecognize(HttpRequest request, VendorOcrKeys keys)
    {
        var sid = "ocr" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        IResult Refuse(int status, string message) => Results.Json(new { message }, Exact, statusCode: status);
        IResult Error(int code, string message) => Results.Json(new { header = new { code, message, sid } }, Exact);

        // The gateway: date within 300 s, then authorization = base64 of
        // api_key="..", algorithm="hmac-sha256", headers="host date request-line", signature="<b64 HMAC of those lines>".
        if (!DateTimeOffset.TryParseExact(request.Query["date"].ToString(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            || Math.Abs((DateTimeOffset.UtcNow - date).TotalSeconds) > 300)
            return Refuse(403, "HMAC signature cannot be verified, a valid date or x-date header is required for HMAC Authentication");
        Dictionary<string, string> fields;
        try
        {
            fields = Encoding.UTF8.GetString(Convert.FromBase64String(request.Query["authorization"].ToString()))
                .Split(',', StringSplitOptions.TrimEntries).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1].Trim('"'));
        }
        catch (FormatException)
        {
            return Refuse(401, "Unauthorized");
        }
        if (fields.GetValueOrDefault("api_key") != keys.XfyunApiKey)
            return Refuse(401, "HMAC signature cannot be verified");
        var signed = $"host: {request.Host}\ndate: {request.Query["date"]}\nPOST {request.Path} HTTP/1.1";
        if (fields.GetValueOrDefault("algorithm") != "hmac-sha256" || fields.GetValueOrDefault("headers") != "host date request-line"
            || fields.GetValueOrDefault("signature") != Convert.ToBase64String(Hmac(Encoding.UTF8.GetBytes(keys.XfyunApiSecret), signed)))
            return Refuse(401, "HMAC signature does not match");

        JsonNode? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return Error(10163, "request body is not valid json");
        }
        if (body?["header"]?["app_id"]?.GetValue<string>() != keys.XfyunAppId)
            return Error(10313, "app_id and api_key do not match");
        var image = body["payload"]?["sf8e6aca1_data_1"]?["image"]?.GetValue<string>();
        if (string.IsNullOrEmpty(image))
            return Error(10163, "payload.sf8e6aca1_data_1.image is required");
        var lines = await Read(image);
        if (lines is null)
            return Error(10163, "image decode failed");
        var text = JsonSerializer.Serialize(new
        {
            pages = new[]
            {
                new
                {
                    lines = lines.Select(l => new
                    {
                        conf = l.Confidence,
                        coord = Corners(l).Select(c => new { x = c.X, y = c.Y }),
                        words = new[] { new { content = l.Text, conf = l.Confidence, coord = Corners(l).Select(c => new { x = c.X, y = c.Y }) } },
                    }),
                },
            },
        }, Exact);
        return Results.Json(new
        {
            header = new { code = 0, message = "success", sid },
            payload = new { result = new { compress = "raw", encoding = "utf8", format = "json", text = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) } },
        }, Exact);
    }

    /// <summary>The lines read from a base64 image, or null when it is not base64 or not an image.</summary>
    private static async Task<IReadOnlyList<ReadLine>?> Read(string base64)
    {
        try
        {
            return await ImageTextReader.ReadAsync(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static (int X, int Y)[] Corners(ReadLine l) =>
        [(l.X, l.Y), (l.X + l.Width, l.Y), (l.X + l.Width, l.Y + l.Height), (l.X, l.Y + l.Height)];

    private static long LogId() => Random.Shared.NextInt64(1, long.MaxValue);

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
}
