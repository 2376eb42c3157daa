/*
 * Holds one table cell's position, recognized text, confidence and review state, and raises change
 * notifications so bound views stay current. Edits to text, box, confidence, HasConfidence or the
 * review flag bump AccuracyRevision. Cross-engine verification holds only while its recorded
 * revision and text still match, so any such edit voids it. While it holds, a lone low-confidence
 * warning is hidden from IsAbnormal and Error, and the 0.8 confidence threshold is skipped.
 * ReviewReason picks one localized explanation in a fixed priority order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Localization;
using OpenCvSharp;
using System.Collections.Generic;
using System.Linq;

namespace BatchTableRecognition.Models.TableGrid;

/// <summary>
/// 表格中的单元格，对应表格的一个格子
/// 
/// 功能说明：
/// - 保存单元格的位置和识别出来的文字
/// - 支持查看、编辑
/// </summary>
public class TableCell : ObservableObject
{
    public long AccuracyRevision { get; private set; }
    public IReadOnlyList<string> CrossEngineProviders { get; private set; } = System.Array.Empty<string>();
    private long _crossEngineRevision = -1;
    private string _crossEngineText = string.Empty;
    /// <summary>
    /// All three conditions must hold. For example, a cell verified at revision 3 turns unverified
    /// once a text edit makes it revision 4.
    /// </summary>
    public bool IsCrossEngineVerified =>
        _crossEngineRevision == AccuracyRevision && _crossEngineText == Text && CrossEngineProviders.Count >= 2;

    /// <summary>
    /// This is ignored unless the current candidate's decision is cross-engine agreement. Duplicate
    /// provider names collapse, so ["a","a"] counts as one provider and does not verify.
    /// </summary>
    internal void SetCrossEngineVerification(IReadOnlyList<string> providers)
    {
        if (AccuracyCandidate?.Decision != "cross-engine-agreement") return;
        CrossEngineProviders = providers.Distinct(System.StringComparer.Ordinal).ToArray();
        _crossEngineText = Text;
        _crossEngineRevision = AccuracyRevision;
        NotifyAccuracyReview();
    }

    /// <summary>
    /// Drops the candidate and the verification but leaves the text and the revision unchanged.
    /// </summary>
    internal void ClearAccuracyEvidence()
    {
        _crossEngineRevision = -1;
        CrossEngineProviders = System.Array.Empty<string>();
        AccuracyCandidate = null;
        NotifyAccuracyReview();
    }

    private void NotifyAccuracyReview()
    {
        OnPropertyChanged(nameof(IsCrossEngineVerified));
        OnPropertyChanged(nameof(CrossEngineProviders));
        OnPropertyChanged(nameof(IsAbnormal));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(IsReviewCandidate));
        OnPropertyChanged(nameof(NeedsReview));
        OnPropertyChanged(nameof(ReviewReason));
    }

    /// <summary>
    /// True only when the raw error has at least one entry and every trimmed ';'-separated entry
    /// equals the fixed warning text. Empty entries, such as one left by a trailing ';', are
    /// ignored.
    /// </summary>
    private bool OnlyConfidenceWarning
    {
        get
        {
            var reasons = _error.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            return reasons.Length > 0 && reasons.All(reason =>
                reason == "低置信度");
        }
    }

    private AccuracyCandidate? _accuracyCandidate;
    public AccuracyCandidate? AccuracyCandidate
    {
        get => _accuracyCandidate;
        set
        {
            // A new candidate whose decision is not cross-engine agreement voids the verification.
            // Re-assigning the same object does nothing, and no assignment bumps the revision.
            if (!SetProperty(ref _accuracyCandidate, value)) return;
            if (value?.Decision != "cross-engine-agreement")
                _crossEngineRevision = -1;
            NotifyAccuracyReview();
        }
    }

    internal TableCell CopyForExportRow(int rowIndex)
    {
        // The copy is shallow: it shares the Words list and the AccuracyCandidate object, and
        // keeps the revision and verification state. Only RowIndex changes, and no notification is
        // raised.
        var copy = (TableCell)MemberwiseClone();
        copy.RowIndex = rowIndex;
        return copy;
    }
    // ===== 属性定义 =====
    //
    // ─────────────────────────────────────────────────────────────
    // 1️⃣  RowIndex —— 这个格子在第几行？
    // ─────────────────────────────────────────────────────────────
    //
    // 单元格位置属性，表示这个格子在表格的第几行（从 0 开始计数）。
    // 用于表格结构的定位和检测。
    public int RowIndex { get; set; }

    // ─────────────────────────────────────────────────────────────
    // 2️⃣  ColumnIndex —— 这个格子在第几列？
    // ─────────────────────────────────────────────────────────────
    //
    // 单元格位置属性，表示这个格子在表格的第几列（从 0 开始计数）。
    // 用于表格结构的定位和检测。
    public int ColumnIndex { get; set; }

    // ─────────────────────────────────────────────────────────────
    // 4️⃣  BoundingBox —— 这个格子画在哪里？（用来画框）
    // ─────────────────────────────────────────────────────────────
    //
    // 格子的位置和大小信息。
    // 用于表格数据的可视化显示和坐标定位。
    private Rect _boundingBox;
    public Rect BoundingBox
    {
        get => _boundingBox;
        set
        {
            // Moving or resizing the box bumps the revision, which voids any cross-engine
            // verification.
            if (_boundingBox == value) return;
            _boundingBox = value;
            AccuracyRevision++;
            NotifyAccuracyReview();
        }
    }

    public bool HasDiagonalHeader { get; internal set; }
    public int ColumnSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
    public string DiagonalHeaderUpperText { get; internal set; } = string.Empty;
    public string DiagonalHeaderLowerText { get; internal set; } = string.Empty;

    // ─────────────────────────────────────────────────────────────
    // 5️⃣  Text —— 这个格子识别出来的文字
    // ─────────────────────────────────────────────────────────────
    //
    // OCR识别出的文字内容
    private string _text = string.Empty;
    public string Text
    {
        get => _text;
        set
        {
            var wasReview = IsReviewCandidate;
            if (!SetProperty(ref _text, value)) return;
            AccuracyRevision++;
            NotifyAccuracyReview();
            OnPropertyChanged(nameof(IsTextEmpty));
            if (wasReview != IsReviewCandidate) OnPropertyChanged(nameof(IsReviewCandidate));
            OnPropertyChanged(nameof(ReviewReason));
            OnPropertyChanged(nameof(NeedsReview));
            OnPropertyChanged(nameof(EffectiveExportName));
        }
    }

    private string _exportName = string.Empty;

    public string ExportName
    {
        get => _exportName;
        set { if (SetProperty(ref _exportName, value ?? string.Empty)) OnPropertyChanged(nameof(EffectiveExportName)); }
    }

    /// <summary>
    /// A non-blank ExportName wins and is trimmed; otherwise the trimmed Text is used. A null
    /// assigned to ExportName is stored as empty.
    /// </summary>
    public string EffectiveExportName =>
        !string.IsNullOrWhiteSpace(ExportName)
            ? ExportName.Trim()
            : Text?.Trim() ?? string.Empty;

    // 单元格内包含的文字片段数量
    //
    // OCR识别返回结果时可能将单元格内的文字拆分成多个片段。

    public int WordCount { get; set; }

    // ─────────────────────────────────────────────────────────────
    // 4️⃣  Confidence —— OCR有多确信这段文字是对的？
    // ─────────────────────────────────────────────────────────────
    //
    // OCR回报给每个格子的"把握度"，
    // 越接近 1.0 表示越确信，越接近 0.0 表示越不确定。
    // 低置信度可能表示识别可能不准确，需要人工审核。
    private double _confidence;
    public double Confidence
    {
        get => _confidence;
        set
        {
            var wasReview = IsReviewCandidate;
            if (!SetProperty(ref _confidence, value)) return;
            AccuracyRevision++;
            NotifyAccuracyReview();
            OnPropertyChanged(nameof(ConfidencePercent));
            OnPropertyChanged(nameof(ConfidenceText));
            if (wasReview != IsReviewCandidate) OnPropertyChanged(nameof(IsReviewCandidate));
            OnPropertyChanged(nameof(ReviewReason));
            OnPropertyChanged(nameof(NeedsReview));
        }
    }

    private bool _hasConfidence;

    public bool HasConfidence
    {
        get => _hasConfidence;
        set
        {
            if (!SetProperty(ref _hasConfidence, value)) return;
            AccuracyRevision++;
            NotifyAccuracyReview();
            OnPropertyChanged(nameof(ConfidenceText));
            OnPropertyChanged(nameof(IsReviewCandidate));
            OnPropertyChanged(nameof(NeedsReview));
            OnPropertyChanged(nameof(ReviewReason));
        }
    }

    /// <summary>
    /// Without a confidence, blank text shows a dash and any other text shows a localized label.
    /// </summary>
    public string ConfidenceText
    {
        get
        {
            if (!HasConfidence)
            {
                return IsTextEmpty ? "—" : LocalizationService.Current["Ui.TableCell.ConfidenceText.Text01"];
            }

            // The percentage is rounded to a whole number, e.g. 0.876 shows as "88%".
            return $"{ConfidencePercent:0}%";
        }
    }

    // 这个格子里所有文字中，最不确定那个的分数
    public double MinConfidence { get; set; }

    // OCR置信度的方差
    public double Variance { get; set; }

    // 这一格有没有被检测出异常
    private bool _isAbnormal;
    public bool IsAbnormal
    {
        // The stored flag is masked only while verification holds and the single error is the
        // fixed low-confidence entry.
        get => _isAbnormal && !(IsCrossEngineVerified && OnlyConfidenceWarning);
        set { if (_isAbnormal != value) { _isAbnormal = value; NotifyAccuracyReview(); } }
    }

    // 这一格是没有识别出字，还是真的空着

    public bool IsEmptyValue { get; set; }

    // 这一格具体出了什么问题
    //
    // 为了方便debug，具体详述问题。

    private string _error = string.Empty;
    public string Error
    {
        // The getter applies the same masking. The setter treats null as empty and does not bump
        // the revision.
        get => IsCrossEngineVerified && OnlyConfidenceWarning ? string.Empty : _error;
        set
        {
            var normalized = value ?? string.Empty;
            if (_error == normalized) return;
            _error = normalized;
            NotifyAccuracyReview();
        }
    }

    // 这一格是否已被人工审核（查看）。
    private bool _isReviewed;
    public bool IsReviewed
    {
        get => _isReviewed;
        set
        {
            // Marking the cell reviewed or unreviewed also bumps the revision, which voids
            // verification.
            if (!SetProperty(ref _isReviewed, value)) return;
            AccuracyRevision++;
            NotifyAccuracyReview();
            OnPropertyChanged(nameof(NeedsReview));
            OnPropertyChanged(nameof(ReviewState));
        }
    }

    public bool IsTextEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Low confidence counts only when a confidence exists and the cell is not verified. For
    /// example, 0.79 makes an unverified cell a candidate, but a verified one is not flagged on
    /// that ground alone.
    /// </summary>
    public bool IsReviewCandidate =>
        IsAbnormal ||
        IsEmptyValue ||
        IsTextEmpty ||
        (!IsCrossEngineVerified && HasConfidence && Confidence < 0.8) ||
        (AccuracyCandidate?.IsReviewRequired ?? false);

    /// <summary>
    /// Reviewing clears the need whatever the reason was.
    /// </summary>
    public bool NeedsReview => IsReviewCandidate && !IsReviewed;
    /// <summary>
    /// The clamp keeps the value between 0 and 100, e.g. 1.2 gives 100 and -0.1 gives 0.
    /// </summary>
    public double ConfidencePercent => System.Math.Clamp(Confidence * 100.0, 0, 100);
    /// <summary>
    /// The label is one-based, so row 0, column 2 passes p0=1 and p1=3, while ToString and Display
    /// stay zero-based.
    /// </summary>
    public string PositionLabel =>
        LocalizationService.Current.Format("Ui.TableCell.PositionLabel.Text01", ("p0", RowIndex + 1), ("p1", ColumnIndex + 1));

    public string ReviewState => IsReviewed
        ? LocalizationService.Current["Ui.TableCell.ReviewState.Text01"]
        : LocalizationService.Current["Ui.TableCell.ReviewState.Text02"];

    /// <summary>
    /// Order of priority: a candidate requiring review (its decision text from AccuracyText), blank
    /// text, errors, verification, low confidence, then the default. It is computed whether or not
    /// the cell is a review candidate.
    /// </summary>
    public string ReviewReason
    {
        get
        {
            if (AccuracyCandidate?.IsReviewRequired ?? false)
                return AccuracyText.Get(AccuracyCandidate.Decision);
            if (IsTextEmpty)
                return LocalizationService.Current["Ui.TableCell.ReviewReason.Text01"];
            // The errors pass through WarningPresenter.Translate, lose their trailing ';', and
            // have their separators replaced with "; " in English and with the list separator
            // character otherwise.
            if (!string.IsNullOrWhiteSpace(Error))
                return WarningPresenter.Translate(Error).Trim().TrimEnd(';')
                    .Replace(";", LocalizationService.Current.ActiveLanguage == "en" ? "; " : "、");
            if (IsCrossEngineVerified)
                return AccuracyText.Get("cross-engine-agreement");
            if (HasConfidence && Confidence < 0.8)
                return LocalizationService.Current["Ui.TableCell.ReviewReason.Text02"];
            return LocalizationService.Current["Ui.TableCell.ReviewReason.Text03"];
        }
    }

    public override string ToString() => $"[{RowIndex},{ColumnIndex}]";

    // 行列号显示文本（简写形式）
    public string Display => $"[{RowIndex},{ColumnIndex}]";

    // ===== OCR分段信息 =====
    //
    // OCR返回的文字可能跨越多个"片段"。
    // 名字叫Word，但其实是OCR返回的文字单位，不一定是真正的单词或词语。

    /// <summary>
    /// 存储OCR分段的详细信息。
    /// </summary>
    public List<OcrWord> Words = new();
}
