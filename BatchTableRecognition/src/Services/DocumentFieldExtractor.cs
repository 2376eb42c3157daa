/*
 * Reads the text of one template field from a page's OCR words. Extract scales the template
 * rectangle to the page and cuts each word down to the part inside it with ClipToBox. It then
 * sorts the pieces top to bottom and left to right, joins them into lines with MergeLines,
 * averages their confidences and lets Validate flag empty or unparseable text. ClipToBox splits a
 * word that crosses the box edge by estimating each character's horizontal position from
 * GetCharacterWidthWeight.
 */
using System.Globalization;
using System.Text;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.Template;
using OpenCvSharp;

namespace BatchTableRecognition.Services;

public static class DocumentFieldExtractor
{
    public static DocumentField Extract(DocumentField template, IReadOnlyList<OcrWord> words, double scaleX = 1, double scaleY = 1)
    {
        // Template coordinates are multiplied by the per-axis scale and rounded. Width and height
        // are kept at least 1, so a tiny field still gives a non-empty rectangle: W = 0.4 at scale
        // 1 rounds to 0 and becomes 1.
        var box = new Rect(
            (int)Math.Round(template.X * scaleX),
            (int)Math.Round(template.Y * scaleY),
            Math.Max(1, (int)Math.Round(template.W * scaleX)),
            Math.Max(1, (int)Math.Round(template.H * scaleY)));

        // Sorting by Y then X is what lets MergeLines open lines from top to bottom, because a new
        // line is created only when a word matches no earlier line.
        var selected = words
            .Select(word => ClipToBox(box, word))
            .Where(word => word is not null)
            .Select(word => word!)
            .OrderBy(w => w.BoundingBox.Y)
            .ThenBy(w => w.BoundingBox.X)
            .ToList();

        var result = template.CloneAt(box);
        result.Text = MergeLines(selected);
        result.HasConfidence = selected.Any(w => w.HasConfidence);
        // Only words that carry a confidence are averaged. When there are none, DefaultIfEmpty
        // makes the result 0 instead of letting Average throw on an empty sequence.
        result.Confidence = selected.Where(w => w.HasConfidence).Select(w => w.Confidence).DefaultIfEmpty(0).Average();
        Validate(result);
        return result;
    }

    private static OcrWord? ClipToBox(Rect box, OcrWord word)
    {
        var source = word.BoundingBox;
        var left = Math.Max(box.Left, source.Left);
        var top = Math.Max(box.Top, source.Top);
        var right = Math.Min(box.Right, source.Right);
        var bottom = Math.Min(box.Bottom, source.Bottom);
        // A word is kept only if it overlaps the box on both axes and at least 30% of its height
        // lies inside. For example, a word 20 pixels tall with 5 pixels inside (less than 6) is
        // dropped.
        if (right <= left || bottom <= top || bottom - top < source.Height * 0.3) return null;
        var sourceText = word.Text?.Trim() ?? string.Empty;
        if (sourceText.Length == 0) return null;
        // A word that lies fully inside horizontally is returned unchanged, with its original box.
        if (box.Left <= source.Left && box.Right >= source.Right)
        {
            return word;
        }

        // Otherwise the word's width is shared out between its characters by weight. For example,
        // "AB12" has four ASCII weights of 0.55, totalling 2.2, so across 44 pixels each unit is
        // 20 pixels and the centres sit 11, 33, 55 and 77 pixels from the left. A box ending 40
        // pixels in keeps "AB".
        var widths = sourceText.Select(GetCharacterWidthWeight).ToArray();
        var totalWeight = widths.Sum();
        if (totalWeight <= 0 || source.Width <= 0) return null;
        var unitWidth = source.Width / totalWeight;
        var offsetWeight = 0.0;
        var sb = new StringBuilder(sourceText.Length);
        for (var i = 0; i < sourceText.Length; i++)
        {
            var characterCenter = source.Left + (offsetWeight + widths[i] / 2.0) * unitWidth;
            // The left edge is inclusive and the right edge exclusive, so a character centred
            // exactly on a shared boundary goes to only one of two adjacent boxes.
            if (characterCenter >= box.Left && characterCenter < box.Right) sb.Append(sourceText[i]);
            offsetWeight += widths[i];
        }

        var text = sb.ToString().Trim();
        // The clipped word takes the horizontal overlap as its box but keeps the source's full
        // height and all of its confidence data.
        return text.Length == 0 ? null : new OcrWord
        {
            Text = text,
            BoundingBox = new Rect(left, source.Top, right - left, source.Height),
            Confidence = word.Confidence,
            HasConfidence = word.HasConfidence,
            MinConfidence = word.MinConfidence,
            Variance = word.Variance,
            IsSplitChar = word.IsSplitChar
        };
    }

    private static double GetCharacterWidthWeight(char character)
    {
        // Relative widths: whitespace is narrowest, the listed ASCII punctuation is 0.4, other
        // ASCII is 0.55, and every non-ASCII character is a full 1.0.
        if (char.IsWhiteSpace(character)) return 0.35;
        if (character <= 127) return character is '.' or ',' or ':' or ';' or '-' or '_' or '/' or '\\' or '(' or ')' or '[' or ']' ? 0.4 : 0.55;
        return 1.0;
    }

    private static string MergeLines(IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0) return string.Empty;
        var lines = new List<List<OcrWord>>();
        foreach (var word in words)
        {
            var centerY = word.BoundingBox.Y + word.BoundingBox.Height / 2.0;
            // A word joins the first line whose first word has a vertical centre within 0.6 of the
            // taller of the two heights. With both words 20 pixels tall, centres 10 apart (at most
            // 12) share a line and centres 15 apart do not.
            var line = lines.FirstOrDefault(items =>
            {
                var first = items[0];
                var firstCenter = first.BoundingBox.Y + first.BoundingBox.Height / 2.0;
                return Math.Abs(centerY - firstCenter) <= Math.Max(word.BoundingBox.Height, first.BoundingBox.Height) * 0.6;
            }) ?? AddLine(lines);
            line.Add(word);
        }
        // Each line's words are ordered by X and concatenated with no separator. Lines are joined
        // with the platform newline in the order they were created.
        return string.Join(Environment.NewLine, lines.Select(line => string.Concat(line.OrderBy(w => w.BoundingBox.X).Select(w => w.Text?.Trim()))));
    }

    private static List<OcrWord> AddLine(List<List<OcrWord>> lines)
    {
        var line = new List<OcrWord>();
        lines.Add(line);
        return line;
    }

    private static void Validate(DocumentField field)
    {
        // Flags are reset first, so re-validating a field clears a stale error. Checks stop at the
        // first failure.
        field.IsAbnormal = false;
        field.Error = string.Empty;
        var text = field.Text.Trim();
        if (text.Length == 0) { field.IsAbnormal = true; field.Error = LocalizationService.Current["Ui.DocumentFieldExtractor.Validate.Text01"]; return; }
        // FieldType is compared against fixed literals, and any other type only needs non-empty
        // text. Decimal parsing uses the invariant culture with NumberStyles.Any, so thousands
        // separators and a sign are accepted.
        if (field.FieldType == "数字" && !decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) { field.IsAbnormal = true; field.Error = LocalizationService.Current["Ui.DocumentFieldExtractor.Validate.Text02"]; return; }
        if (field.FieldType == "日期" && !TryParseDate(text)) { field.IsAbnormal = true; field.Error = LocalizationService.Current["Ui.DocumentFieldExtractor.Validate.Text03"]; }
    }

    /// <summary>
    /// The listed characters, dots and slashes become hyphens and one listed character is removed
    /// before the text is parsed with the zh-CN culture.
    /// </summary>
    private static bool TryParseDate(string text) => DateTime.TryParse(text.Replace('年','-').Replace('月','-').Replace("日", string.Empty).Replace('.', '-').Replace('/', '-'), CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.None, out _);
}
