/*
 * Exposes the shared Baidu client's general recognition call as a selectable engine. It reads the
 * same stored keys as the accurate engine but has its own key and texts.
 */
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR;

/// <summary>百度OCR-通用版</summary>
public sealed class BaiduGeneralOcrEngine : BaiduOcrEngineBase
{
    public BaiduGeneralOcrEngine(IOcrConfigStore configStore) : base(configStore)
    {
    }

    public override string Key => "baidu_general";
    public override string DisplayName => Localization.LocalizationService.Current["Ui.BaiduGeneralOcrEngine.DisplayName.Text01"];
    public override string Description => Localization.LocalizationService.Current["Ui.BaiduGeneralOcrEngine.Description.Text01"];

    /// <summary>
    /// Unlike the accurate engine, no credential check runs here before the request is sent.
    /// </summary>
    public override Task<List<Models.OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
        => Client.RecognizeWithBoxAsync(imageBytes);
}
