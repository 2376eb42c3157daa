using System.Net;
using System.Net.Http;
using Baidu.Aip;
using Baidu.Aip.Ocr;
using Newtonsoft.Json.Linq;

namespace BatchTableRecognition.Core.OCR.Engines;

/// <summary>
/// The Baidu SDK's OCR client pointed at another server. The SDK's addresses are built in, so this
/// subclass fetches the token from, and sends each request to, the same paths under the given base
/// address (<see cref="VendorOcrEndpoints.BaiduBaseUrl"/>); BaiduOCR builds it only when that
/// setting is set.
/// </summary>
public sealed class RedirectedBaiduOcr : Ocr
{
    private static readonly HttpClient TokenClient = new();
    private readonly string _baseUrl;

    public RedirectedBaiduOcr(string apiKey, string secretKey, string baseUrl) : base(apiKey, secretKey)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// As the SDK does against its own token address: a token whose scope holds brain_all_scope is
    /// sent as access_token; otherwise (a refused key) requests are signed with the keys instead.
    /// </summary>
    protected override void DoAuthorization()
    {
        lock (AuthLock)
        {
            if (!NeetAuth())
                return;
            var url = $"{_baseUrl}/oauth/2.0/token?grant_type=client_credentials&client_id={Uri.EscapeDataString(ApiKey)}&client_secret={Uri.EscapeDataString(SecretKey)}";
            using var response = TokenClient.PostAsync(url, null).GetAwaiter().GetResult();
            var answer = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var scopes = (answer["scope"]?.ToString() ?? string.Empty).Split(' ');
            IsDev = answer["access_token"] != null && scopes.Contains("brain_all_scope");
            if (IsDev)
            {
                Token = answer["access_token"]!.ToString();
                ExpireAt = DateTime.Now.AddSeconds((answer["expires_in"]?.Value<int>() ?? 0) - 1);
            }
            HasDoneAuthoried = true;
        }
    }

    protected override HttpWebRequest GenerateWebRequest(AipHttpRequest request)
    {
        request.Uri = new Uri(_baseUrl + request.Uri.PathAndQuery);
        return base.GenerateWebRequest(request);
    }
}
