/*
 * Exposes the shared Baidu client's high-accuracy recognition call as a selectable engine, with a
 * fixed key and localized name and description.
 */
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR;

/// <summary>百度OCR-高精度版</summary>
public sealed class BaiduAccurateOcrEngine : BaiduOcrEngineBase
{
    public BaiduAccurateOcrEngine(IOcrConfigStore configStore) : base(configStore)
    {
    }

    public override string Key => "baidu_accurate";
    public override string DisplayName => Localization.LocalizationService.Current["Ui.BaiduAccurateOcrEngine.DisplayName.Text01"];
    public override string Description => Localization.LocalizationService.Current["Ui.BaiduAccurateOcrEngine.Description.Text01"];

    /// <summary>
    /// Uses the client's accurate call, which fails with a fatal Auth error before sending anything
    /// if either key is blank.
    /// </summary>
    public override Task<List<Models.OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
        => Client.AccurateRecognizeWithBoxAsync(imageBytes);
}
