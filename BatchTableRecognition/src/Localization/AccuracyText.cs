/*
 * Turns accuracy-engine keys and candidate data into text in the active UI language, read from the
 * AccuracyStrings resources. Get looks a key up for LocalizationService.Current.ActiveLanguage and
 * returns the key itself when no string exists. Format fills positional placeholders using the
 * thread's current culture.
 */
using BatchTableRecognition.Core.OCR.Accuracy;
using System.Linq;
using System.Resources;

namespace BatchTableRecognition.Localization;

public static class AccuracyText
{
    private static readonly ResourceManager Resources =
        new("BatchTableRecognition.Localization.AccuracyStrings", typeof(AccuracyText).Assembly);

    public static string Get(string key) =>
        Resources.GetString(key, System.Globalization.CultureInfo.GetCultureInfo(LocalizationService.Current.ActiveLanguage)) ?? key;
    public static string Format(string key, params object[] values) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), values);
    public static string CandidateSource(AccuracyCandidate candidate)
    {
        // A concrete engine key wins, and provider names are consulted only when it is null.
        if (candidate.EngineKey is not null)
            return Engine(candidate.EngineKey);
        var providers = candidate.SupportingProviders ?? System.Array.Empty<string>();
        // An unrecognised provider name falls back to the local-engine label. For example,
        // ["baidu","x"] gives the decision label followed by the Baidu and local labels in
        // parentheses.
        var names = string.Join(", ", providers.Select(p => Get(p switch
        {
            "baidu" => "ProviderBaidu",
            "tencent" => "ProviderTencent",
            "xfyun" => "ProviderXfyun",
            _ => "EngineLocal"
        })));
        // A null or empty provider list yields the bare decision label, without parentheses.
        return names.Length == 0 ? Get("EngineDecision") : Get("EngineDecision") + " (" + names + ")";
    }

    /// <summary>
    /// Any key not listed, including an empty one, maps to the decision label.
    /// </summary>
    public static string Engine(string key) => Get(key switch
    {
        "baidu_general" => "EngineBaiduGeneral",
        "baidu_accurate" => "EngineBaiduAccurate",
        "tencent_general" => "EngineTencentGeneral",
        "tencent_accurate" => "EngineTencentAccurate",
        "xfyun_general" => "EngineXfyun",
        "local" => "EngineLocal",
        _ => "EngineDecision"
    });
}
