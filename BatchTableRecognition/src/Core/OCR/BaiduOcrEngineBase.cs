/*
 * Provides the parts both Baidu engines share: one config group, so both read the same API Key and
 * Secret Key; the two secret input fields that describe them; and a BaiduOCR client built over the
 * injected store. Subclasses supply only their key, texts and the client call that performs
 * recognition. Availability, the configuration check, the size limit and the connection test are
 * shared defaults, and the test always goes through the general call.
 */
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 百度OCR系列引擎基类：统一封装凭证加载、配置读写与字节流调用。
/// </summary>
public abstract class BaiduOcrEngineBase : IOcrEngine
{
    /// <summary>配置文件中的小节名，所有百度引擎共享。</summary>
    public const string ConfigGroupValue = "baidu";

    /// <summary>配置小节中 API Key 字段名。</summary>
    public const string ApiKeyField = "apiKey";

    /// <summary>配置小节中 Secret Key 字段名。</summary>
    public const string SecretKeyField = "secretKey";

    /// <inheritdoc />
    public abstract string Key { get; }
    /// <inheritdoc />
    public abstract string DisplayName { get; }
    /// <inheritdoc />
    public abstract string Description { get; }

    /// <summary>百度的两个产品在 AK/SK 字段方面完全一致，故在基类共享声明。</summary>
    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = new[]
    {
        new OcrConfigField
        {
            // These field keys are the names BaiduOCR reads from the store, so text entered in
            // these fields is what the client sends.
            Key = ApiKeyField,
            DisplayName = "API Key",
            IsSecret = true,
            Placeholder = Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.ConfigFields.Text01"],
            Hint = Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.ConfigFields.Text02"]
                  + Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.ConfigFields.Text03"],
        },
        new OcrConfigField
        {
            Key = SecretKeyField,
            DisplayName = "Secret Key",
            IsSecret = true,
            Placeholder = Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.ConfigFields.Text04"],
            Hint = Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.ConfigFields.Text05"],
        },
    };

    /// <summary>
    /// 子类注入自己的配置仓储；底层 <see cref="BaiduOCR"/> 客户端在基类中构造供子类直接使用。
    /// </summary>
    /// <param name="configStore">通用 OCR 配置仓储</param>
    protected BaiduOcrEngineBase(IOcrConfigStore configStore)
    {
        // IsConfigured asks the store about this group and both fields, while BaiduOCR checks the
        // same values separately through HasCredentials.
        ConfigStore = configStore;
        // Each engine instance gets its own client, but both read the same stored keys, so an edit
        // reaches both on their next call.
        Client = new BaiduOCR(configStore);
    }

    /// <summary>百度 OCR 底层客户端。</summary>
    protected BaiduOCR Client { get; }

    /// <summary>通用 OCR 配置仓储。</summary>
    protected IOcrConfigStore ConfigStore { get; }

    /// <inheritdoc />
    public virtual bool IsAvailable => true;

    /// <inheritdoc />
    public string ConfigGroup => ConfigGroupValue;

    /// <inheritdoc />
    public bool IsConfigured => ConfigStore.IsConfigured(ConfigGroup, ApiKeyField, SecretKeyField);

    /// <inheritdoc />
    public virtual string MissingConfigMessage => Localization.LocalizationService.Current["Ui.BaiduOcrEngineBase.MissingConfigMessage.Text01"];

    /// <inheritdoc />
    public virtual int MaxImageSize => 4096;

    /// <inheritdoc />
    public abstract Task<List<Models.OcrWord>> RecognizeWithBoxAsync(
        byte[] imageBytes,
        CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public virtual async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
        => await Client.TestConnectionAsync();
}
