using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 对话框服务接口
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// 显示关于对话框
    /// </summary>
    void ShowAboutDialog();

    /// <summary>
    /// 显示设置对话框
    /// </summary>
    void ShowSettingsDialog();

    /// <summary>
    /// 显示选择器窗口
    /// </summary>
    void ShowSelectorWindow(ComplexTableGrid complexTableGrid);
}
