namespace BatchTableRecognition.Controls;

/// <summary>
/// 选取模式，对应工具栏各选取按钮 + 纯查看。用枚举代替各按钮键+ClickMode 二元组。
/// Anchor/Header 产出表格锚点与表头网格，DocumentField 产出文档级字段框。
/// </summary>
public enum ViewerMode { View, Select, Anchor, Header, DocumentField }
