/*
 * Builds comparison keys so that OCR strings differing only in line endings, outer whitespace,
 * full-width punctuation or spacing inside Chinese text compare equal. Strings with fewer than two
 * non-numeral Han characters are compared after trimming only.
 */
using System;
using System.Linq;
using System.Text;
namespace BatchTableRecognition.Core.OCR.Accuracy;

public static class AccuracyTextComparison
{
    /// <summary>
    /// Chinese numerals, including the financial forms, do not count as word characters, so spaces
    /// next to numbers are kept.
    /// </summary>
    private const string Numerals = "零〇一二三四五六七八九十百千万亿壹贰叁肆伍陆柒捌玖拾佰仟";
    private static bool Han(char c) => c is >= '\u4e00' and <= '\u9fff';
    private static bool WordHan(char c) => Han(c) && !Numerals.Contains(c);
    /// <summary>
    /// Only CRLF is normalised; lone CR is left as is.
    /// </summary>
    public static string Exact(string value) => value.Replace("\r\n", "\n").Trim();
    public static bool Equivalent(string a, string b) => Key(a) == Key(b);
    public static string Key(string value)
    {
        string exact = Exact(value);
        // Text with too little Han prose keeps its spacing, so ordinary Latin or numeric values
        // are compared literally.
        if (exact.Count(WordHan) < 2) return exact;
        exact = exact.Replace('（', '(').Replace('）', ')').Replace('；', ';');
        StringBuilder builder = new();
        for (int i = 0; i < exact.Length; i++)
        {
            if (!char.IsWhiteSpace(exact[i])) builder.Append(exact[i]);
            else
            {
                // i ends on the last character of the whitespace run.
                int start = i; while (i + 1 < exact.Length && char.IsWhiteSpace(exact[i + 1])) i++;
                char before = start > 0 ? exact[start - 1] : '\0', after = i + 1 < exact.Length ? exact[i + 1] : '\0';
                // A run containing a tab is kept whole, as it likely separates columns.
                bool tabDelimited = exact.AsSpan(start, i - start + 1).Contains('\t');
                // Also drops a run right before a parenthesis whose non-empty content is only Han
                // characters and whitespace with at least two word Han characters.
                bool parenthetical = after == '(' && exact.IndexOf(')', i + 2) is var e && e > i + 2
                    && ((Func<bool>)(() => { string s = exact[(i + 2)..e]; return s.Count(WordHan) >= 2 && s.All(c => Han(c) || char.IsWhiteSpace(c)); }))();
                // Otherwise the whole run is copied unchanged, without collapsing it to one space.
                if (!tabDelimited && ((WordHan(before) && WordHan(after)) || parenthetical)) continue;
                builder.Append(exact, start, i - start + 1);
            }
        }
        return builder.ToString();
    }
}
