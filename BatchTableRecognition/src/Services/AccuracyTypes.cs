namespace BatchTableRecognition.Services;

/// <summary>
/// 单元格文本换行模式（写入 docx 前处理）。百度/腾讯行级外框常把单个逻辑单元格
/// 砍成多个 Line，让 DOCX 单格塞下整段成为预印打印格的需求。
/// </summary>
public enum CellTextLineBreakMode
{
    /// <summary>原样保留换行（旧行为）。</summary>
    Preserve = 0,

    /// <summary>智能合并：把相邻 Line 之间缺右括号 ）、结尾无强终止符 。？！；的接力行合并到上一行。</summary>
    SmartMerge = 1,

    /// <summary>全部空白（含 \n）折叠为单空格，整格压成一行（打印格强制适配）。</summary>
    SingleLine = 2,
}

/// <summary>Excel 导出版面模式。</summary>
public enum ExcelExportLayoutMode
{
    /// <summary>智能模式：按版面图片尺寸自动区分扫描件/BMP、截图等场景，自适应采用图像比例或原始 Word 行列。</summary>
    Smart = 0,

    /// <summary>原始 Word 模式：不套图片比例，按 DOCX 表格/段落顺序生成 Excel 行列。</summary>
    Original = 1,

    /// <summary>比例模式：优先按版面图片外框比例分配 Excel 行列。</summary>
    Proportional = 2,
}
