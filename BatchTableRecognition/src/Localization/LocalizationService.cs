/*
 * Serves localized UI strings, and chooses, applies and persists the UI language. Current is the
 * process-wide instance read by the converters, the markup extension, RemoteContent and the model
 * classes; until Initialize runs, ActiveLanguage stays "zh-CN". Get looks strings up in the
 * Strings resources with fixed fallbacks, and FormatText fills named placeholders strictly.
 * RemoteContent picks translated announcement and release-note text for the active language,
 * falling back to the original text marked as Chinese content.
 */
using BatchTableRecognition.Models.Update;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Markup;
using BatchTableRecognition.Properties;

namespace BatchTableRecognition.Localization;

public sealed class LocalizationService
{
    public static LocalizationService Current { get; } = new();
    private readonly ResourceManager _resources = new("BatchTableRecognition.Localization.Strings", typeof(LocalizationService).Assembly);
    private readonly LanguagePreferenceStore _store;
    private readonly Action<string> _mirrorSetting;

    /// <summary>
    /// The default instance keeps language.json under local application data and mirrors each
    /// choice into the application settings.
    /// </summary>
    public LocalizationService()
        : this(new LanguagePreferenceStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaRa", "Settings", "language.json")),
            TryMirrorSetting)
    { }

    public LocalizationService(LanguagePreferenceStore store, Action<string> mirrorSetting)
    { _store = store; _mirrorSetting = mirrorSetting; }

    public string ActiveLanguage { get; private set; } = "zh-CN";
    public string PreferredLanguage { get; private set; } = "zh-CN";
    public string this[string key] => Get(key, ActiveLanguage);

    /// <summary>
    /// Sets ActiveLanguage and PreferredLanguage together. It then writes the result back to both
    /// the settings and the store, so the next start reads it as the stored choice. Store failures
    /// from IO or access rights are only traced.
    /// </summary>
    public void Initialize()
    {
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
        var login = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BatchTableRecognition", "login.dat");
        var installation = LanguagePreferenceStore.FindExistingInstallation(config.FilePath, login);
        var language = LanguagePreferenceStore.Resolve(
            _store.Read(), Settings.Default.UiLanguage, installation.existing, installation.language,
            CultureInfo.CurrentUICulture.Name,
            LanguagePreferenceStore.ReadInstallerLanguage(AppContext.BaseDirectory));
        ActiveLanguage = PreferredLanguage = language;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language);
        // Setting the default as well makes threads created later use the same UI culture.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(language);
        _mirrorSetting(language);
        try { _store.Save(language); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Trace.WriteLine("UI language preference could not be persisted: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The store is written first, so an unsupported language throws ArgumentException before
    /// anything changes. ActiveLanguage and the UI culture stay as they are; only PreferredLanguage
    /// moves.
    /// </summary>
    public void SavePreference(string language)
    {
        _store.Save(language);
        PreferredLanguage = language;
        _mirrorSetting(language);
    }

    private static void TryMirrorSetting(string language)
    {
        try { Settings.Default.UiLanguage = language; Settings.Default.Save(); }
        catch (Exception ex) when (ex is ConfigurationErrorsException or IOException or UnauthorizedAccessException)
        { Trace.WriteLine("UI language setting mirror could not be saved: " + ex.GetType().Name); }
    }

    /// <summary>
    /// zh-CN reads the neutral resources and then English; any other language tries its own set,
    /// then English, then neutral. Distinct removes the repeated "en". Empty strings count as
    /// missing, and a key found nowhere comes back wrapped, e.g. "Ui.X" becomes "⟦Ui.X⟧".
    /// </summary>
    public string Get(string key, string language) =>
        (language == "zh-CN" ? new[] { "", "en" } : new[] { language, "en", "" }).Distinct().Select(code =>
        {
            // Because tryParents is false, each culture's own set is checked exactly, and the
            // fallback chain above is the only one. An unknown culture name counts as not found.
            try { return _resources.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false)?.GetString(key); }
            catch (CultureNotFoundException) { return null; }
        }).FirstOrDefault(v => v is { Length: > 0 }) ??
        Missing(key);

    private static string Missing(string key)
    {
        Trace.WriteLine("Missing UI resource: " + key);
        return "⟦" + key + "⟧";
    }

    public string Format(string key, params (string Name, object Value)[] arguments) =>
        FormatText(this[key], CultureInfo.GetCultureInfo(ActiveLanguage), arguments);

    /// <summary>
    /// Fields take the form {name}, {name,align}, {name:format} or {name,align:format}, with the
    /// name starting with a letter. Every argument must be used at least once, and duplicate names
    /// make ToDictionary throw. For example, "{n,6:0.00}%" with ("n", 2.5) gives "  2.50%".
    /// </summary>
    public static string FormatText(string template, CultureInfo culture, params (string Name, object Value)[] arguments)
    {
        var values = arguments.ToDictionary(a => a.Name, a => a.Value, StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new StringBuilder();
        for (var i = 0; i < template.Length; i++)
        {
            var ch = template[i];
            // A doubled brace, {{ or }}, is copied as a single literal brace.
            if ((ch is '{' or '}') && i + 1 < template.Length && template[i + 1] == ch)
            { result.Append(ch); i++; continue; }
            if (ch == '}') throw new FormatException("Unmatched closing brace.");
            if (ch != '{') { result.Append(ch); continue; }
            // The first closing brace ends the field, so a format part can never contain a brace.
            var close = template.IndexOf('}', i + 1);
            if (close < 0) throw new FormatException("Unmatched opening brace.");
            var field = Regex.Match(template[(i + 1)..close], "^(?<name>[A-Za-z][A-Za-z0-9_]*)(?<suffix>(?:,[-+]?\\s*[0-9]+)?(?::[^{}]+)?)$");
            var name = field.Groups["name"].Value;
            if (!field.Success || !values.TryGetValue(name, out var value))
                throw new FormatException("Missing or invalid named argument: " + name);
            used.Add(name);
            // Each field is formatted on its own as index 0, reusing the standard alignment and
            // format rules in the given culture.
            result.Append(string.Format(culture, "{0" + field.Groups["suffix"].Value + "}", value));
            i = close;
        }
        // Counting distinct names used catches an argument that is supplied but never referenced.
        if (used.Count != values.Count) throw new FormatException("Unexpected named arguments.");
        return result.ToString();
    }

    /// <summary>
    /// Only English distinguishes the singular. Count 1 in "en" uses key.One; every other case,
    /// including any count in zh-CN, uses key.Other. The count is passed as {count}, so
    /// ("Ui.Files", 1) in English reads "Ui.Files.One".
    /// </summary>
    public string FormatCount(string key, int count) =>
        Format(key + (ActiveLanguage == "en" && count == 1 ? ".One" : ".Other"), ("count", count));
}

/// <summary>
/// The converter parameter is the resource key, and the bound value is passed as {value}. Because
/// every argument must be used, the template has to contain {value}.
/// </summary>
public sealed class LocalizedFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        LocalizationService.Current.Format((string)parameter!, ("value", value)!);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Returns a plain string when XAML loads, so the text does not follow a later language change.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TextExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => LocalizationService.Current[key];
}

public static class RemoteContent
{
    /// <summary>
    /// In zh-CN the original content is returned unchanged. For other languages, a valid
    /// translation is used, and it inherits the original URL when its own is null.
    /// </summary>
    public static AnnouncementTranslation Select(string title, string body, string? url,
        Dictionary<string, AnnouncementTranslation> translations)
    {
        var language = LocalizationService.Current.ActiveLanguage;
        // If there is no usable translation, the Chinese original is shown with a bracketed marker
        // before its title.
        if (language != "zh-CN" && translations != null && TryFind(translations, language, out var translated) && Valid(translated))
            return translated with { Url = translated.Url ?? url };
        var prefix = language == "zh-CN" ? string.Empty : "[" + LocalizationService.Current["Remote.ChineseContent"] + "] ";
        return new AnnouncementTranslation { Title = prefix + title, Body = body, Url = url };
    }

    private static bool TryFind<T>(Dictionary<string, T> translations, string language, out T value)
    {
        // Tries the full language name, then shorter names made by cutting at the last hyphen
        // (e.g. "en-GB", then "en"), and finally "en" itself. Keys are compared
        // case-insensitively.
        for (var candidate = language; !string.IsNullOrEmpty(candidate);
             candidate = candidate.LastIndexOf('-') is var separator and > 0 ? candidate[..separator] : string.Empty)
            foreach (var item in translations)
                if (item.Key.Equals(candidate, StringComparison.OrdinalIgnoreCase)) { value = item.Value; return true; }
        foreach (var item in translations)
            if (item.Key.Equals("en", StringComparison.OrdinalIgnoreCase)) { value = item.Value; return true; }
        value = default!;
        return false;
    }

    /// <summary>
    /// A translation needs a non-blank title of at most 80 characters and a non-blank body of at
    /// most 1000. Its URL must be blank or an absolute https address.
    /// </summary>
    private static bool Valid(AnnouncementTranslation item)
    {
        return item is not null && !string.IsNullOrWhiteSpace(item.Title) && item.Title.Length <= 80 &&
               !string.IsNullOrWhiteSpace(item.Body) && item.Body.Length <= 1000 &&
               (string.IsNullOrWhiteSpace(item.Url) || Uri.TryCreate(item.Url, UriKind.Absolute, out var u) && u.Scheme == "https");
    }

    /// <summary>
    /// In zh-CN the raw notes are returned. Otherwise a non-blank translation is returned, or
    /// failing that a marker line followed by the original notes.
    /// </summary>
    public static string? Notes(ReleaseManifest manifest)
    {
        var language = LocalizationService.Current.ActiveLanguage;
        if (language == "zh-CN") return manifest.ReleaseNotes;
        if (manifest.ReleaseNotesI18n is not null && TryFind(manifest.ReleaseNotesI18n, language, out var translated) &&
            !string.IsNullOrWhiteSpace(translated)) return translated;
        return "[" + LocalizationService.Current["Remote.ChineseContent"] + "]\n" + manifest.ReleaseNotes;
    }
}
