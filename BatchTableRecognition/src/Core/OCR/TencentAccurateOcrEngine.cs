/*
 * Selects Tencent's high-precision printed-text recognition. Credentials, signing, sending and
 * parsing all come from the shared base; this class supplies only the key, the localised names and
 * the cloud API action.
 */
using System.Net.Http;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR;

/// <summary>腾讯云OCR-通用印刷体识别（高精度版）</summary>
public sealed class TencentAccurateOcrEngine : TencentOcrEngineBase
{
    public TencentAccurateOcrEngine(IOcrConfigStore configStore, IHttpClientFactory httpClientFactory)
        : base(configStore, httpClientFactory)
    {
    }

    public override string Key => "tencent_accurate";
    public override string DisplayName => Localization.LocalizationService.Current["Ui.TencentAccurateOcrEngine.DisplayName.Text01"];
    public override string Description => Localization.LocalizationService.Current["Ui.TencentAccurateOcrEngine.Description.Text01"];
    /// <summary>
    /// Sent as the X-TC-Action header, which is outside the signed headers, so changing it needs no
    /// signing change.
    /// </summary>
    protected override string Action => "GeneralAccurateOCR";
}
