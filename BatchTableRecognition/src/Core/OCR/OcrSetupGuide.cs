/*
 * Builds localized, step-by-step guides for getting OCR service credentials from three cloud
 * providers. IsSupported lists the engine keys that have a guide. Create sends a key to one
 * provider builder and falls back to the Baidu guide for any other key. Each builder fills a
 * definition with a provider name, dialog title, image folder, console and guide links, and four
 * steps, the last of which comes from CreateFinalStep. Display text is looked up from
 * LocalizationService.Current when Create runs, so a built definition keeps the strings current at
 * that moment.
 */
using BatchTableRecognition.Localization;
namespace BatchTableRecognition.Core.OCR;

public static class OcrSetupGuide
{
    /// <summary>
    /// Create never calls this and never fails, so callers that need to reject unknown keys must
    /// check here first.
    /// </summary>
    public static bool IsSupported(string engineKey)
        => engineKey is "baidu_general" or "baidu_accurate" or "tencent_general" or "tencent_accurate" or "xfyun_general";

    /// <summary>
    /// Both Tencent keys share one guide, and the discard arm also matches null, so Create(null)
    /// returns the Baidu guide. The returned EngineKey is always the general variant: for example,
    /// Create("tencent_accurate").EngineKey is "tencent_general".
    /// </summary>
    public static OcrSetupGuideDefinition Create(string engineKey) => engineKey switch
    {
        "tencent_general" or "tencent_accurate" => CreateTencent(),
        "xfyun_general" => CreateXfyun(),
        _ => CreateBaidu()
    };

    /// <summary>
    /// The step images step1.png to step3.png, and step4.png from the final step, are file names
    /// resolved against the relative ImageFolder. The third step sets no ActionText or ActionUrl,
    /// so both keep the empty defaults from OcrSetupStep.
    /// </summary>
    private static OcrSetupGuideDefinition CreateBaidu() => new()
    {
        EngineKey = "baidu_general", ProviderName = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text01"],
        DialogTitle = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text02"], ImageFolder = @"Assets\Tutorials\BaiduKey",
        ConsoleUrl = "https://console.bce.baidu.com/", OfficialGuideUrl = "https://ai.baidu.com/ai-doc/OCR/dk3iqnq51",
        Steps =
        [
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text03"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text04"], LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text05"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text06"], ActionUrl = "https://console.bce.baidu.com/", ImageFile = "step1.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text07"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text08"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text09"], LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text10"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text11"], ActionUrl = "https://ai.baidu.com/ai-doc/OCR/dk3iqnq51", ImageFile = "step2.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text12"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text13"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text14"], LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text15"], LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text16"]], ImageFile = "step3.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateBaidu.Text17"] },
            CreateFinalStep("API Key、Secret Key", LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text10"])
        ]
    };

    /// <summary>
    /// All three provider-specific steps here carry an action link. The third opens the console
    /// page for API credentials. The final step gets the same localized text as ProviderName.
    /// </summary>
    private static OcrSetupGuideDefinition CreateTencent() => new()
    {
        EngineKey = "tencent_general", ProviderName = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text01"],
        DialogTitle = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text02"], ImageFolder = @"Assets\Tutorials\TencentKey",
        ConsoleUrl = "https://console.cloud.tencent.com/", OfficialGuideUrl = "https://cloud.tencent.com/document/product/866/50069",
        Steps =
        [
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text03"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text04"], LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text05"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text06"], ActionUrl = "https://console.cloud.tencent.com/", ImageFile = "step1.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text07"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text08"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text09"], LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text10"], LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text11"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text12"], ActionUrl = "https://cloud.tencent.com/document/product/866/50069", ImageFile = "step2.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text13"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text14"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text15"], LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text16"], LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text17"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text18"], ActionUrl = "https://console.cloud.tencent.com/cam/capi", ImageFile = "step3.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text19"] },
            CreateFinalStep("SecretId、SecretKey", LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text01"])
        ]
    };
    /// <summary>
    /// Like the Baidu guide, the third step has no action link. The final step lists three
    /// credential fields, not two.
    /// </summary>
    private static OcrSetupGuideDefinition CreateXfyun() => new()
    {
        EngineKey = "xfyun_general", ProviderName = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text01"],
        DialogTitle = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text02"], ImageFolder = @"Assets\Tutorials\XfyunKey",
        ConsoleUrl = "https://console.xfyun.cn/", OfficialGuideUrl = "https://www.xfyun.cn/doc/words/universal_character_recognition/API.html",
        Steps =
        [
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text03"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text04"], LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text05"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text06"], ActionUrl = "https://console.xfyun.cn/", ImageFile = "step1.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text07"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text08"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text09"], LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text10"], LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text11"]], ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text12"], ActionUrl = "https://www.xfyun.cn/doc/words/universal_character_recognition/API.html", ImageFile = "step2.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text13"] },
            new() { Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text14"], Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text15"], LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text16"], LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text17"]], ImageFile = "step3.png", ImageCaption = LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text18"] },
            CreateFinalStep("APPID、APIKey、APISecret", LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text19"])
        ]
    };

    /// <summary>
    /// The fields string is inserted as-is, without localization, as placeholder p0 of Text03. The
    /// provider text fills p0 of both Text05 and the caption. Only final steps set
    /// NavigateToSettings, and they leave ActionUrl empty.
    /// </summary>
    private static OcrSetupStep CreateFinalStep(string fields, string provider) => new()
    {
        Title = LocalizationService.Current["Ui.OcrSetupGuide.CreateFinalStep.Text01"],
        Points = [LocalizationService.Current["Ui.OcrSetupGuide.CreateFinalStep.Text02"], LocalizationService.Current.Format("Ui.OcrSetupGuide.CreateFinalStep.Text03", ("p0", fields)), LocalizationService.Current["Ui.OcrSetupGuide.CreateFinalStep.Text04"], LocalizationService.Current.Format("Ui.OcrSetupGuide.CreateFinalStep.Text05", ("p0", provider))],
        ActionText = LocalizationService.Current["Ui.OcrSetupGuide.CreateFinalStep.Text06"], NavigateToSettings = true,
        ImageFile = "step4.png", ImageCaption = LocalizationService.Current.Format("Ui.OcrSetupGuide.CreateFinalStep.Text07", ("p0", provider))
    };
}
