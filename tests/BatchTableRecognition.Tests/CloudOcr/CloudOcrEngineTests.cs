using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using LocalServices;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests.CloudOcr;

/// <summary>The cloud engines as the program registers them, against the vendor stand-ins.</summary>
[Collection("LocalServices")]
public class CloudOcrEngineTests
{
    private readonly VendorOcrKeys _keys;
    private readonly IOcrConfigStore _store;
    private readonly IOcrEngineFactory _factory;

    public CloudOcrEngineTests(LocalServicesFixture fixture)
    {
        // The base URLs are process-wide, so they are set before the engines are created.
        Environment.SetEnvironmentVariable(VendorOcrEndpoints.BaiduBaseUrlEnvironmentVariable, fixture.BaseUrl + "/baidu");
        Environment.SetEnvironmentVariable(VendorOcrEndpoints.TencentBaseUrlEnvironmentVariable, fixture.BaseUrl + "/tencent");
        Environment.SetEnvironmentVariable(VendorOcrEndpoints.XfyunBaseUrlEnvironmentVariable, fixture.BaseUrl + "/xfyun");
        _keys = VendorOcrKeys.From(fixture.App.Configuration);

        // As App.xaml.cs registers them.
        var services = new ServiceCollection();
        services.AddTransient<LocalOnlyHttpGuard>();
        // Every HttpClient gets the local-only guard, as in the app.
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<LocalOnlyHttpGuard>());
        // A named client with a 30-second timeout, for the Xfyun engine.
        services.AddHttpClient("XfyunOcr", client => client.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<IOcrConfigStore, OcrConfigStore>();
        // Each engine is registered as one more IOcrEngine; the factory picks among them by Key.
        services.AddSingleton<IOcrEngine, BaiduGeneralOcrEngine>();
        services.AddSingleton<IOcrEngine, BaiduAccurateOcrEngine>();
        services.AddSingleton<IOcrEngine, TencentGeneralOcrEngine>();
        services.AddSingleton<IOcrEngine, TencentAccurateOcrEngine>();
        services.AddSingleton<IOcrEngine, XfyunGeneralOcrEngine>();
        services.AddSingleton<IOcrEngineFactory, OcrEngineFactory>();
        var provider = services.BuildServiceProvider();
        _store = provider.GetRequiredService<IOcrConfigStore>();
        _factory = provider.GetRequiredService<IOcrEngineFactory>();
        // The factory resolves engines from the same singleton store, so these keys mark each
        // engine as configured.
        _store.Set("baidu", "apiKey", _keys.BaiduApiKey);
        _store.Set("baidu", "secretKey", _keys.BaiduSecretKey);
        _store.Set("tencent", "secretId", _keys.TencentSecretId);
        _store.Set("tencent", "secretKey", _keys.TencentSecretKey);
        _store.Set("xfyun", "appId", _keys.XfyunAppId);
        _store.Set("xfyun", "apiKey", _keys.XfyunApiKey);
        _store.Set("xfyun", "apiSecret", _keys.XfyunApiSecret);
    }

    [Theory]
    [InlineData("baidu_general")]
    [InlineData("baidu_accurate")]
    [InlineData("tencent_general")]
    [InlineData("tencent_accurate")]
    [InlineData("xfyun_general")]
    public async Task Engine_reads_drawn_text_with_boxes_where_it_was_drawn(string key)
    {
        var engine = _factory.GetEngine(key);
        Assert.Equal(key, engine.Key);
        Assert.True(engine.IsConfigured);
        // Text baselines at y = 60 and y = 120, starting at x = 30.
        using var image = TestImages.DrawText("Invoice 12345", "Total 678");

        var words = await engine.RecognizeWithBoxAsync(image.Png());

        // Single also fails if the number appears in more than one word; spaces are removed
        // because vendors may split or pad the digits.
        var first = Assert.Single(words, w => w.Text.Replace(" ", "").Contains("12345"));
        var second = Assert.Single(words, w => w.Text.Replace(" ", "").Contains("678"));
        // The drawn text starts at x = 30, so the box's left edge must fall within 15 on either
        // side.
        Assert.InRange(first.BoundingBox.X, 15, 45);
        // Compares the box's vertical centre, which lies above the baseline: a baseline at 60 puts
        // the centre between 38 and 56, and one at 120 puts it between 98 and 116.
        Assert.InRange(first.BoundingBox.Y + first.BoundingBox.Height / 2, 38, 56);
        Assert.InRange(second.BoundingBox.Y + second.BoundingBox.Height / 2, 98, 116);
        // The first line's box must be roughly as wide as the drawn text, between 200 and 330.
        Assert.InRange(first.BoundingBox.Width, 200, 330);
        Assert.All(words, w => Assert.True(w.HasConfidence && w.Confidence is > 0.5 and <= 1));
    }

    [Theory]
    [InlineData("baidu_general", "baidu", "secretKey")]
    [InlineData("tencent_accurate", "tencent", "secretKey")]
    [InlineData("xfyun_general", "xfyun", "apiSecret")]
    public async Task A_wrong_key_is_a_fatal_credentials_error(string key, string group, string field)
    {
        // Only this instance's store is changed, so the wrong key stays within this test.
        _store.Set(group, field, "wrong-" + field);
        using var image = TestImages.DrawText("12345");

        var error = await Assert.ThrowsAsync<OcrEngineException>(() => _factory.GetEngine(key).RecognizeWithBoxAsync(image.Png()));

        Assert.Equal(OcrErrorCategory.Credentials, error.Category);
        Assert.True(error.IsFatal);
        // The same bad key must also fail the connection test, not only recognition.
        Assert.False((await _factory.GetEngine(key).TestConnectionAsync()).Ok);
    }

    [Theory]
    [InlineData("baidu_general")]
    [InlineData("tencent_general")]
    [InlineData("xfyun_general")]
    public async Task Bytes_that_are_not_an_image_are_the_vendor_s_image_error(string key)
    {
        // The vendor rejects bytes that are not an image with its image error, which is not fatal.
        var error = await Assert.ThrowsAsync<OcrEngineException>(() => _factory.GetEngine(key).RecognizeWithBoxAsync("not an image"u8.ToArray()));

        Assert.Equal(OcrErrorCategory.Image, error.Category);
        Assert.False(error.IsFatal);
    }

    [Fact]
    public async Task Tencent_no_text_answer_passes_the_connection_test()
    {
        // Tencent answers the connection test's probe with a no-text result, and that still counts
        // as a working connection.
        var result = await _factory.GetEngine("tencent_general").TestConnectionAsync();

        Assert.True(result.Ok, result.Message);
    }

    [Theory]
    [InlineData(17, OcrErrorCategory.Quota, true)]
    [InlineData(110, OcrErrorCategory.Credentials, true)]
    [InlineData(216100, OcrErrorCategory.Auth, false)]
    [InlineData(216630, OcrErrorCategory.Image, false)]
    [InlineData(282000, OcrErrorCategory.Server, false)]
    [InlineData(999999, OcrErrorCategory.Unknown, false)]
    public void Baidu_error_codes_map_to_categories(int code, OcrErrorCategory category, bool fatal)
    {
        // TryGet succeeds even for a code the catalog has no entry for, such as 999999, which
        // comes back as Unknown and not fatal.
        Assert.True(BaiduOcrErrorCatalog.TryGet(code, out var info));
        Assert.Equal((category, fatal), (info.Category, info.IsFatal));
    }

    [Theory]
    [InlineData("AuthFailure.SignatureExpire", OcrErrorCategory.Credentials, true)]
    [InlineData("FailedOperation.UnOpenError", OcrErrorCategory.ServiceNotEnabled, true)]
    [InlineData("LimitExceeded.TooLargeFileError", OcrErrorCategory.Image, false)]
    [InlineData("RequestLimitExceeded", OcrErrorCategory.Quota, true)]
    [InlineData("InternalError", OcrErrorCategory.Server, false)]
    public void Tencent_error_codes_map_to_categories(string code, OcrErrorCategory category, bool fatal)
    {
        var error = TencentOcrEngineBase.MapError(code, "message");
        Assert.Equal((category, fatal), (error.Category, error.IsFatal));
    }
}
