/*
 * Selects Tencent's basic printed-text recognition. Credentials, signing, sending and parsing all
 * come from the shared base; this class supplies only the key, the localised names and the cloud
 * API action.
 */
using System.Net.Http;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR;

/// <summary>腾讯云OCR-通用印刷体识别</summary>
public sealed class TencentGeneralOcrEngine : TencentOcrEngineBase
{
    public TencentGeneralOcrEngine(IOcrConfigStore configStore, IHttpClientFactory httpClientFactory)
        : base(configStore, httpClientFactory)
    {
    }

    public override string Key => "tencent_general";
    public override string DisplayName => Localization.LocalizationService.Current["Ui.TencentGeneralOcrEngine.DisplayName.Text01"];
    public override string Description => Localization.LocalizationService.Current["Ui.TencentGeneralOcrEngine.Description.Text01"];
    /// <summary>
    /// Sent as the X-TC-Action header, which the signature does not cover, so only this value
    /// separates the two modes.
    /// </summary>
    protected override string Action => "GeneralBasicOCR";
}
