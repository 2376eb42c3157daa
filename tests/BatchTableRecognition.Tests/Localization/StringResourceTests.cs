/*
 * Scans the application's .cs and .xaml sources for localization keys and checks them against
 * LocalizationService in both Chinese and English. Every literal key must resolve, every Format
 * call's argument names must fit its template, and every server error code listed in
 * ApiErrorPresenter must have a message. Further tests fix the preference order of
 * LanguagePreferenceStore.Resolve and the named-placeholder rules of FormatText, including brace
 * escaping, alignment and format strings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Tests.Localization;

public class StringResourceTests
{
    /// <summary>
    /// A key is one of the listed prefixes, a dot, then letters, digits, underscores and dots. For
    /// example "Remote.Code.42" matches, and so does the bare prefix "Remote.Code.", because the
    /// tail may end in a dot.
    /// </summary>
    private const string KeyPattern = @"(?:Ui|Remote|Review|About|Community|Settings|FieldType|Policy|Recognition|Benefits|Units)\.[A-Za-z0-9_.]+";

    /// <summary>
    /// Walks up from the test binaries' folder until one holds BatchTableRecognition.sln, then
    /// returns BatchTableRecognition/src under it. If no folder qualifies, directory ends as null
    /// and the null-forgiving access throws.
    /// </summary>
    private static string SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "BatchTableRecognition.sln")))
            directory = directory.Parent;
        return Path.Combine(directory!.FullName, "BatchTableRecognition", "src");
    }

    private static IEnumerable<string> Sources() =>
        Directory.EnumerateFiles(SourceRoot(), "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")).Select(File.ReadAllText);

    /// <summary>Every Format call with a literal key, and the argument names it passes.</summary>
    private static IEnumerable<(string Key, string[] Names)> FormatCalls(string text)
    {
        // The match ends after the key's closing quote. depth starts at 1 for Format's own
        // parenthesis, and the scan stops just past the matching ')', so the slice covers the rest
        // of the call's arguments.
        foreach (Match call in Regex.Matches(text, @"\bFormat\(\s*""(" + KeyPattern + @")"""))
        {
            var depth = 1;
            var end = call.Index + call.Length;
            while (end < text.Length && depth > 0)
                depth += text[end++] switch { '(' => 1, ')' => -1, _ => 0 };
            var arguments = text[(call.Index + call.Length)..end];
            // Inside the arguments, a name is a quoted identifier right after '(' and before ',',
            // the shape of a tuple such as ("count", n). A name that repeats is kept once.
            yield return (call.Groups[1].Value,
                Regex.Matches(arguments, @"\(\s*""([A-Za-z][A-Za-z0-9_]*)""\s*,").Select(m => m.Groups[1].Value).Distinct().ToArray());
        }
    }

    [Theory]
    [InlineData("zh-CN")]
    [InlineData("en")]
    public void Every_key_the_code_names_resolves_and_formats(string language)
    {
        var service = LocalizationService.Current;
        var culture = CultureInfo.GetCultureInfo(language);
        var sources = Sources().ToList();
        // Takes every quoted literal that matches a key anywhere in the sources, not only those in
        // Format calls. It collects them into a set so each key is looked up once.
        var keys = sources.SelectMany(s => Regex.Matches(s, "\"(" + KeyPattern + ")\"").Select(m => m.Groups[1].Value)).ToHashSet();
        var failures = new List<string>();
        // A lookup whose text starts with '⟦' counts as a missing key.
        foreach (var key in keys)
            // Literals ending in '.' (such as "Remote.Code.") are prefixes the code completes at run time.
            if (service.Get(key, language).StartsWith('⟦') && !key.EndsWith('.'))
                failures.Add("missing " + key);
        foreach (var (key, names) in sources.SelectMany(FormatCalls).Distinct())
        {
            // Passes the value 1 for every collected name, so only placeholders and names are
            // compared. A mismatch throws FormatException, which is recorded with the key and
            // names so the loop carries on.
            try { LocalizationService.FormatText(service.Get(key, language), culture, names.Select(n => (n, (object)1)).ToArray()); }
            catch (FormatException ex) { failures.Add($"{key}({string.Join(",", names)}): {ex.Message}"); }
        }
        // The lower bound keeps the test from passing when the scan finds almost nothing, such as
        // when the source root holds the wrong files.
        Assert.True(keys.Count > 700);
        Assert.Empty(failures);
    }

    [Theory]
    [InlineData("zh-CN")]
    [InlineData("en")]
    public void Every_server_error_code_has_a_message(string language)
    {
        var source = File.ReadAllText(Path.Combine(SourceRoot(), "Localization", "ApiErrorPresenter.cs"));
        // Reads the codes from the source text itself: the digits and commas inside a KnownCodes
        // initializer written as new(){...} without spaces.
        var codes = Regex.Match(source, @"KnownCodes = new\(\)\{([0-9,]+)\}").Groups[1].Value.Split(',');
        Assert.NotEmpty(codes);
        // Each code maps to Remote.Code.<code>, and Remote.Unknown is checked as well. No message
        // may contain the missing-key marker.
        Assert.All(codes.Append("Unknown").Select(c => c == "Unknown" ? "Remote.Unknown" : "Remote.Code." + c),
            key => Assert.DoesNotContain("⟦", LocalizationService.Current.Get(key, language)));
    }

    /// <summary>
    /// Each row sets only the sources it tests, in order: stored file, app setting, whether an
    /// installation exists, its language, then the system language. In the last row, an unsupported
    /// stored value and an empty setting fall through to de-DE, which gives English.
    /// </summary>
    [Theory]
    [InlineData("en", null, false, null, "zh-CN", "en")]          // the stored file wins
    [InlineData(null, "en", false, null, "zh-CN", "en")]          // then the app setting
    [InlineData(null, null, true, "en", "zh-CN", "en")]           // then an earlier installation's language
    [InlineData(null, null, true, null, "en-US", "zh-CN")]        // any existing installation defaults to Chinese
    [InlineData(null, null, false, null, "zh_TW", "zh-CN")]       // a Chinese system language
    [InlineData(null, null, false, null, "de-DE", "en")]          // any other system language
    [InlineData("fr", "", false, null, "de-DE", "en")]            // unsupported values are ignored
    public void Resolve_follows_the_preference_order(string? stored, string? configured, bool existing, string? previous, string system, string expected) =>
        Assert.Equal(expected, LanguagePreferenceStore.Resolve(stored, configured, existing, previous, system));

    /// <summary>
    /// The sixth argument, the installer's choice, outranks even a Chinese system language.
    /// </summary>
    [Fact]
    public void Resolve_takes_the_installer_choice_before_the_system_language() =>
        Assert.Equal("en", LanguagePreferenceStore.Resolve(null, null, false, null, "zh-CN", "en"));

    /// <summary>
    /// Every case passes the single argument a = 5, and only "only {a}!" fits it. The others give
    /// the exact FormatException message for a placeholder with no argument, an argument no
    /// placeholder uses, an unmatched brace, or a name starting with a digit, which leaves the name
    /// in the message empty.
    /// </summary>
    [Theory]
    [InlineData("{a} and {b}", "Missing or invalid named argument: b")]   // a placeholder not passed
    [InlineData("only {a}!", null)]
    [InlineData("no placeholder", "Unexpected named arguments.")]       // a passed name not used
    [InlineData("{a", "Unmatched opening brace.")]
    [InlineData("a}", "Unmatched closing brace.")]
    [InlineData("{1a}", "Missing or invalid named argument: ")]
    public void FormatText_rejects_templates_that_do_not_fit_the_arguments(string template, string? error)
    {
        var format = () => LocalizationService.FormatText(template, CultureInfo.InvariantCulture, ("a", (object)5));
        if (error is null) Assert.Equal("only 5!", format());
        else Assert.Equal(error, Assert.Throws<FormatException>(format).Message);
    }

    /// <summary>
    /// {{ and }} become literal braces around {p0:F1}, which formats 0.5 as 0.5, and {n,3}
    /// right-aligns 7 in three characters.
    /// </summary>
    [Fact]
    public void FormatText_keeps_doubled_braces_and_applies_formats() =>
        Assert.Equal("{0.5} [  7]", LocalizationService.FormatText("{{{p0:F1}}} [{n,3}]", CultureInfo.InvariantCulture, ("p0", 0.5), ("n", 7)));
}
