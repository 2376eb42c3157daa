/*
 * Translates the app's Chinese review and quality messages into the active UI language. Each
 * Templates entry pairs a Chinese message, possibly with {pN} placeholders, with a localization
 * key, and BuildPattern turns each entry into an anchored regex on first use. Translate splits a
 * message on ';'. TranslateOne checks each piece against the patterns in order and formats the key
 * of the first match with the captured placeholder text. Translate then rejoins the pieces with ";
 * ".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BatchTableRecognition.Localization;

public static class WarningPresenter
{
    /// <summary>
    /// Order matters, because the first matching template wins.
    /// </summary>
    private static readonly (string Value, string Key)[] Templates =
    {
        ("只检测到单行或单列", "Ui.TableStructureQualityEvaluator.Evaluate.Text01"),
        ("存在重复单元格位置", "Ui.TableStructureQualityEvaluator.Evaluate.Text02"),
        ("存在相互重叠的逻辑单元格", "Ui.TableStructureQualityEvaluator.Evaluate.Text03"),
        ("各行列数差异较大", "Ui.TableStructureQualityEvaluator.Evaluate.Text04"),
        ("大部分单元格跨越多列，边界可能未对齐", "Ui.TableStructureQualityEvaluator.Evaluate.Text05"),
        ("表格覆盖区域过小", "Ui.TableStructureQualityEvaluator.Evaluate.Text06"),
        ("检测区域接近整幅图像，可能把页面当成单元格", "Ui.TableStructureQualityEvaluator.Evaluate.Text07"),
        ("存在异常狭长单元格", "Ui.TableStructureQualityEvaluator.Evaluate.Text08"),
        ("表格 {p0}", "Ui.ComplexTableGrid.DisplayName.Text01"),
        ("原图双视图核验补全，请复核;", "Ui.ComplexTableGrid.ApplyVerifiedCellCompletions.Text01"),
        ("原图双视图核验补全，原识别为“{p0}”，请复核;", "Ui.ComplexTableGrid.ApplyVerifiedCellCompletions.Text02"),
        ("已达到本页自动补识上限，请对照原图复核;", "Ui.ComplexTableGrid.FinalizeCellText.Text01"),
        ("圈号局部复识一致，原识别为“{p0}”，请复核;", "Ui.ComplexTableGrid.FinalizeCellText.Text02"),
        ("低置信度;", "Ui.ComplexTableGrid.ValidateCells.Text01"),
        ("文本被邻居吞并;", "Ui.ComplexTableGrid.ValidateCells.Text02"),
        ("空值;", "Ui.ComplexTableGrid.ValidateCells.Text03"),
        ("OCR 未返回任何文字", "Ui.ComplexTableGrid.EvaluateContentQuality.Text01"),
        ("仅 {p0:P0} 的文字成功归入单元格", "Ui.ComplexTableGrid.EvaluateContentQuality.Text02"),
        ("大部分单元格内容为空", "Ui.ComplexTableGrid.EvaluateContentQuality.Text03"),
        ("单元格平均文字置信度偏低（{p0:P0}）", "Ui.ComplexTableGrid.EvaluateContentQuality.Text04"),
        ("已按原图斜笔画将“{p0}”校正为“{p1}”，请复核", "Review.SymbolEvidence32"),
        ("原图为横笔画，可能是“一”或“—”，保留原识别结果，请复核", "Review.SymbolEvidence33"),
        ("原图更接近竖笔画，斜线与数字1需复核", "Review.SymbolEvidence34"),
        ("原图为斜笔画，保留原中文或横线识别结果，请复核", "Review.SymbolEvidence35"),
        ("已按独立斜笔画及同表符号证据将“{p0}”校正为“{p1}”，请复核", "Review.SymbolEvidence38"),
        ("OCR漏字，已按独立斜笔画及同表符号证据补回“{p0}”，请复核", "Review.SymbolEvidence40"),
        ("OCR漏掉独立横线，已按重复占位线样式补回“—”；与中文“一”字形可能相同，请复核", "Review.SymbolEvidence42"),
        ("独立“一”的原图与同表占位横线相近，已保留原文，请复核是否为“—”", "Review.SymbolEvidence43")
    };
    private sealed record Pattern(Regex Regex, string Key, string[] Names);
    /// <summary>
    /// Built once, on the first translation that reaches pattern matching.
    /// </summary>
    private static readonly Lazy<Pattern[]> Patterns = new(() => Templates.Select(BuildPattern).ToArray());

    public static string Translate(string message)
    {
        // Chinese UI shows messages as stored; in other languages "低置信度;空值;" splits into two
        // pieces that are translated separately and joined as "A; B".
        if (LocalizationService.Current.ActiveLanguage == "zh-CN" || string.IsNullOrEmpty(message)) return message;
        return string.Join("; ", message.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(TranslateOne));
    }

    private static string TranslateOne(string message)
    {
        // This message is handled outside the template table, and only when it matches exactly
        // after trimming.
        if (message.Trim() == "原图疑似漏字，文字置信度不代表内容完整度")
            return LocalizationService.Current["Review.ImageCoverageIncomplete"];
        // Overlong input skips regex matching and gets the generic unknown-reason text.
        if (message.Length > 8192) return LocalizationService.Current["Review.UnknownReason"];
        foreach (var pattern in Patterns.Value)
        {
            Match match;
            try { match = pattern.Regex.Match(message.Trim()); }
            catch (RegexMatchTimeoutException) { continue; }
            if (match.Success)
            {
                return LocalizationService.Current.Format(pattern.Key,
                        pattern.Names.Select((name, i) => (name, (object)match.Groups[i + 1].Value)).ToArray())
                    .TrimEnd(';');
            }
        }
        // Unmatched text with any character in U+3400–U+9FFF becomes the unknown-reason text;
        // anything else passes through untrimmed.
        if (Regex.IsMatch(message, @"[\u3400-\u9fff]")) return LocalizationService.Current["Review.UnknownReason"];
        return message;
    }

    private static Pattern BuildPattern((string Value, string Key) template)
    {
        // The trailing ';' is dropped because Translate already split on it, so pieces never end
        // with one.
        var source = template.Value.TrimEnd(';');
        var names = new List<string>();
        var builder = new System.Text.StringBuilder("^");
        int last = 0;
        // Matches {pN} with an optional alignment and format, such as {p0}, {p1,-5} or {p0:P0},
        // and keeps only the pN name.
        foreach (Match match in Regex.Matches(source, @"\{(p[0-9]+)(?:,[+-]?\s*[0-9]+)?(?::[^{}]*)?\}"))
        {
            builder.Append(Regex.Escape(source[last..match.Index]));
            // The lazy capture and the anchors let the literal text around each placeholder decide
            // where the capture ends: "表格 {p0}" becomes ^表格\ (.*?)$, and "表格 3" captures "3".
            builder.Append("(.*?)");
            names.Add(match.Groups[1].Value);
            last = match.Index + match.Length;
        }
        builder.Append(Regex.Escape(source[last..])).Append('$');
        // Singleline lets a capture span line breaks.
        return new(new Regex(builder.ToString(), RegexOptions.Singleline, TimeSpan.FromMilliseconds(100)),
                   template.Key, names.ToArray());
    }
}
