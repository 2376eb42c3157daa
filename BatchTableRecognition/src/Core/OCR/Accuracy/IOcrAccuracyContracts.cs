namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// 记录一次上层已经确认过的准确度合同使用情况。
/// </summary>
/// <param name="OperationId">操作标识。</param>
/// <param name="EngineKey">实际使用的引擎键。</param>
/// <param name="Purpose">本轮用途。</param>
/// <param name="State">请求状态。</param>
/// <param name="IsLocal">结果是否来自本地数据源。</param>
/// <param name="ConfirmedUnits">已经确认的调用量。</param>
/// <param name="ConfirmedUnitName">已经确认的调用量单位。</param>
public sealed record AccuracyUsage(Guid OperationId, string EngineKey, string Purpose, AccuracyRequestState State, bool IsLocal, int? ConfirmedUnits = null, string? ConfirmedUnitName = null);

/// <summary>
/// 描述单个候选结果。
/// 普通摘要边界仍然使用不透明的引擎键，以保持准确度合同独立于具体生成实现。
/// </summary>
/// <param name="CellId">单元格标识。</param>
/// <param name="Before">修正前的原始文本。</param>
/// <param name="Candidate">基础候选文本，不包含任何格式装饰。</param>
/// <param name="Decision">决策标记。</param>
/// <param name="HasConfidence">是否有可信估计。</param>
/// <param name="Confidence">连续可信估计。</param>
/// <param name="EngineKey">生成候选的引擎键。</param>
/// <param name="SupportingProviders">支持该候选的引擎键列表。</param>
/// <param name="RequiresReview">显式复核标记；为空时继续沿用决策标记推断。</param>
public sealed record AccuracyCandidate(string CellId, string Before, string Candidate, string Decision, bool HasConfidence, double? Confidence, string? EngineKey = null, IReadOnlyList<string>? SupportingProviders = null, bool? RequiresReview = null)
{
    /// <summary>
    /// 是否被标记为需要复核。显式标记优先于决策字符串。
    /// </summary>
    public bool IsReviewRequired => RequiresReview ?? Decision == "needs-human-review";

    /// <summary>
    /// 可选的格式化输出文本。
    /// 允许 Candidate 继续保存未修饰基础文本。
    /// </summary>
    public string? FormattedText { get; init; }

    /// <summary>
    /// 候选中实际应该输出的文本。
    /// FormattedText 为 null 时保持与旧版对象初始化兼容。
    /// </summary>
    public string EffectiveText => FormattedText ?? Candidate;
}

/// <summary>
/// 记录资源目录中某个引擎被跳过的原因。
/// </summary>
/// <param name="EngineKey">引擎键。</param>
/// <param name="Reason">跳过原因。</param>
public sealed record AccuracyResourceNotice(string EngineKey, string Reason);
