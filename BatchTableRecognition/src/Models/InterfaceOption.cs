/*
 * Describes one selectable interface option by key, name and description; each option starts
 * enabled.
 */
namespace BatchTableRecognition.Models;

public class InterfaceOption
{
    public string Key { get; set; } = string.Empty; // 接口标识
    public string DisplayName { get; set; } = string.Empty; // 接口名称
    public string Description { get; set; } = string.Empty; // 接口描述
    public bool IsEnabled { get; set; } = true;
}
