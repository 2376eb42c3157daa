/*
 * Formats recognized cell text by line-break mode: Preserve returns it untouched, SingleLine trims
 * and concatenates the non-empty lines, and other modes also move a trailing bracketed unit onto
 * its own line. For longer SmartMerge text, the word overload picks break segments and keeps the
 * breaks signalled by blank lines, list markers or, in prose-like layouts, spacing, indentation
 * and sentence ends. It joins the remaining segments.
 */
namespace BatchTableRecognition.Services;

using BatchTableRecognition.Models;
using System.Text.RegularExpressions;

/// <summary>
/// 表格文本的格式化规则。保留模式原样返回（不修改数据）。
/// 合并到一行会抹掉换行语义，因此必须在格式化阶段完成，而不能在识别解析阶段就把换行去掉。
/// </summary>
public static class CellTextFormatting
{
    /// <summary>
    /// Undefined stored values fall back to Preserve rather than throwing.
    /// </summary>
    public static CellTextLineBreakMode Parse(int value) =>
        Enum.IsDefined(typeof(CellTextLineBreakMode), value) ? (CellTextLineBreakMode)value : CellTextLineBreakMode.Preserve;

    /// <summary>
    /// 行首的列表编号或项目符号；匹配时在该行前换行。
    /// </summary>
    private static readonly Regex ParagraphItem = new(@"^(?:附件[一二三四五六七八九十百\d]+[：:]|[（(](?:\d{1,3}|[一二三四五六七八九十百]+)[）)]|(?:\d{1,3}|[一二三四五六七八九十百]+)[、．.](?!\d)|[•●▪◆])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a bracketed unit group at the very end, such as (kN·m) or （%）; mixed bracket pairs
    /// are rejected later.
    /// </summary>
    private static readonly Regex TrailingUnit = new(@"(?<unit>[（(](?:mm|cm|km|μm|µm|nm|m|kg|mg|g|t|ms|s|min|h|d|kN|N|kPa|MPa|GPa|Pa|kW|W|kV|V|mA|A|Hz|kHz|MHz|mol|L|ml|mL|rad|°C|℃|℉|°|%|‰|米|厘米|毫米|千米|平方米|立方米|秒|分钟|小时|天|年|吨|千克|克|度|元|个|件|[0-9²³⁰¹⁻⁺·×*/^＋－+−.\-\s])+[）)])$", RegexOptions.CultureInvariant);

    public static string Format(string? text, CellTextLineBreakMode mode)
    {
        if (mode == CellTextLineBreakMode.Preserve)
        {
            return text!;
        }

        // Text on a single line is never altered, so a trailing unit is split off only when the
        // source already had a line break.
        if (!Enum.IsDefined(mode) || string.IsNullOrEmpty(text) || !text.ContainsAnyLineBreak())
        {
            return text!;
        }

        var segments = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        // Lines are joined with no separator, so 抗压强度 and (MPa) on two lines become 抗压强度(MPa),
        // which SeparateTrailingUnit then splits back into two lines.
        var merged = string.Concat(segments);
        return mode == CellTextLineBreakMode.SingleLine ? merged : SeparateTrailingUnit(merged);
    }

    private static string SeparateTrailingUnit(string merged)
    {
        var unit = TrailingUnit.Match(merged);
        // The unit must not start the string, and it must contain a letter or one of %‰°℃℉ so that
        // a plain (12) stays inline. Its brackets must also match in width.
        if (unit.Success && unit.Index > 0 && unit.Value.Any(c => char.IsLetter(c) || "%‰°℃℉".Contains(c))
            && ((unit.Value[0] == '(' && unit.Value[^1] == ')') || (unit.Value[0] == '（' && unit.Value[^1] == '）')))
        {
            return merged[..unit.Index].TrimEnd() + "\n" + unit.Value;
        }
        return merged;
    }

    /// <summary>
    /// 智能合并模式以 API 分段为基础；词级行与 API 分段内容一致时改用词级行，
    /// 并借助行间距、缩进与句末标点区分段落换行与自然折行。
    /// </summary>
    public static string Format(string? text, CellTextLineBreakMode mode, IEnumerable<OcrWord>? words, bool allowParagraphGeometry = true)
    {
        if (mode != CellTextLineBreakMode.SmartMerge || string.IsNullOrEmpty(text))
        {
            return Format(text, mode);
        }

        var rawLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var apiSegments = rawLines.Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        // Short text takes the plain path: fewer than two non-empty lines, under 40 characters in
        // total, or no line of 12 or more characters.
        if (apiSegments.Length < 2 || apiSegments.Sum(line => line.Length) < 40 || apiSegments.Max(line => line.Length) < 12)
        {
            return Format(text, mode);
        }

        var ocrLines = allowParagraphGeometry ? OcrTextLines.Group(words) : [];
        var geometrySegments = ocrLines.Select(OcrTextLines.Compose).Select(line => line.Trim()).ToArray();

        // Tesseract/Windows 在同一自然行里也会输出多个 word；只有当词级行内容
        // 精确重放 API 的非空分段时，才采纳词级行边界（避免任意几何切碎单元格）。
        var mapRawLines = geometrySegments.Length > 1
            && geometrySegments.All(line => !ContainsAnyLineBreak(line))
            && string.Concat(geometrySegments) == string.Concat(apiSegments);
        var breakSegments = mapRawLines ? geometrySegments : apiSegments;
        // Index i in both arrays is the boundary before segment i; paragraphBefore adds a blank
        // line and is only set together with enforceBefore.
        var paragraphBefore = new bool[breakSegments.Length];
        var enforceBefore = new bool[breakSegments.Length];
        if (breakSegments.SequenceEqual(apiSegments))
        {
            // A blank raw line marks the next content line as a paragraph start, while leading
            // blank lines are ignored and runs of blanks count once. For example, A, blank, B
            // yields A, an empty line, then B.
            var rawLine = 0; var sawBlankBefore = false;
            foreach (var candidate in rawLines)
            {
                if (string.IsNullOrWhiteSpace(candidate)) { sawBlankBefore = rawLine > 0; continue; }
                if (rawLine > 0 && sawBlankBefore) { paragraphBefore[rawLine] = enforceBefore[rawLine] = true; }
                rawLine++; sawBlankBefore = false;
            }
        }
        for (var i = 1; i < breakSegments.Length; i++)
        {
            // Items such as （1）, 2、 or 附件一： force a break, while the lookahead keeps decimals like
            // 3.14 inline.
            enforceBefore[i] |= ParagraphItem.IsMatch(breakSegments[i]);
        }

        // 多数 OCR 行内存在大的列间距时按表格处理，不做段落几何分析；
        // 否则按行间距、缩进与句末标点判断是否换行。
        var fewColumnGapLines = ocrLines.Count(line =>
        {
            // A line has a column gap when adjacent words are more than 2.5 taller-word heights
            // apart; geometry runs only if a quarter of the lines or fewer have such a gap.
            var ordered = line.OrderBy(word => word.BoundingBox.Left).ToArray();
            return ordered.Zip(ordered.Skip(1), (a, b) => b.BoundingBox.Left - a.BoundingBox.Right > Math.Max(a.BoundingBox.Height, b.BoundingBox.Height) * 2.5).Any(large => large);
        }) <= ocrLines.Count * 0.25;
        var analyzableOcrLines = breakSegments.Count(segment => segment.Count(char.IsLetter) >= 8) >= 2;
        if (mapRawLines && analyzableOcrLines && fewColumnGapLines && ocrLines.All(line => line.All(word => word.BoundingBox.Width > 0 && word.BoundingBox.Height > 0)))
        {
            var lineBoxes = ocrLines
                .Select(line => (Left: line.Min(word => word.BoundingBox.Left), Right: line.Max(word => word.BoundingBox.Right), Top: line.Min(word => word.BoundingBox.Top), Bottom: line.Max(word => word.BoundingBox.Bottom)))
                .ToArray();
            var wordHeights = ocrLines.SelectMany(line => line).Select(word => (double)word.BoundingBox.Height).OrderBy(value => value).ToArray();
            var representativeHeight = wordHeights[wordHeights.Length / 2];
            // The base left edge sits about one fifth into the sorted left edges so that indented
            // lines don't move it; with six lines it is the second smallest.
            var baseLeft = lineBoxes.Select(box => (double)box.Left).OrderBy(value => value).ElementAt((lineBoxes.Length - 1) / 5);
            var layoutRight = (double)lineBoxes.Max(box => box.Right);
            var contentWidth = layoutRight - baseLeft;
            var lineSteps = lineBoxes.Zip(lineBoxes.Skip(1), (a, b) => ((b.Top + b.Bottom) - (a.Top + a.Bottom)) / 2.0)
                .Where(step => step > 0)
                .OrderBy(value => value)
                .ToArray();
            var representativeStep = lineSteps.Length == 0 ? representativeHeight * 1.5 : lineSteps[(lineSteps.Length - 1) / 2];
            // If any line starts more than 15% of a word height above the previous bottom, the
            // lines overlap and the loop adds no geometric breaks.
            var alignedTops = lineBoxes.Skip(1).Select((box, index) => box.Top >= lineBoxes[index].Bottom - representativeHeight * 0.15).ToArray();
            for (var line = 1; alignedTops.All(value => value) && line < lineBoxes.Length; line++)
            {
                var previous = lineBoxes[line - 1]; var current = lineBoxes[line];
                var gap = current.Top - previous.Bottom;
                var step = ((current.Top + current.Bottom) - (previous.Top + previous.Bottom)) / 2.0;
                var currentIndent = current.Left - baseLeft >= representativeHeight * 0.9;
                var previousIndent = previous.Left - baseLeft >= representativeHeight * 0.9;
                // The previous line counts as short when it ends before the rightmost edge by more
                // than two word heights or 18% of the content width, whichever is larger.
                var previousShortOutdent = previous.Right < layoutRight - Math.Max(representativeHeight * 2.0, contentWidth * 0.18);
                var logicalSentenceBreak = Regex.IsMatch(breakSegments[line - 1], @"[。！？!?：:][”’）)]?$");
                // A break is kept for a gap of 1.2 heights, a 0.7-height gap with 1.5 typical
                // steps, or indentation and short lines around sentence ends; with height 20, a
                // gap of 24 breaks.
                enforceBefore[line] |= gap >= representativeHeight * 1.2
                    || gap >= representativeHeight * 0.7 && step >= representativeStep * 1.5
                    || currentIndent && previousShortOutdent && (!previousIndent || logicalSentenceBreak) || previousShortOutdent && logicalSentenceBreak;
            }
        }

        // Segments accumulate until a kept boundary, which flushes the run with one newline, or
        // two after a blank line.
        var output = new System.Text.StringBuilder(); var submitted = breakSegments[0];
        for (var i = 1; i < breakSegments.Length; i++)
        {
            if (enforceBefore[i])
            {
                output.Append(submitted).Append(paragraphBefore[i] ? "\n\n" : "\n"); submitted = breakSegments[i];
            }
            else { submitted += breakSegments[i]; }
        }
        return SeparateTrailingUnit(output.Append(submitted).ToString());
    }

    private static bool ContainsAnyLineBreak(this string text) => text.Contains('\n') || text.Contains('\r');
}
