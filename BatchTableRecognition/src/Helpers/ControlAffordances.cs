/*
 * Gives clickable controls a hand cursor while they are enabled, and a tooltip. Register installs
 * one class-level Loaded handler for every Control. OnLoaded keeps only buttons, menu items, combo
 * boxes, list items and tabs; it sets the cursor and hooks IsEnabledChanged so the cursor follows
 * the enabled state. When the control has no tooltip, it supplies one from a localized caption for
 * known window-chrome parts, from the automation name, or from the control's own string header or
 * content.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Helpers;

internal static class ControlAffordances
{
    /// <summary>
    /// Keeps the class handler from being registered twice, since each registration would add
    /// another handler call on every load.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Ignores Loaded notifications that did not originate on this control itself.
        if (!ReferenceEquals(sender, e.OriginalSource) || sender is not Control { } control) return;

        // Only click-capable controls get the hand cursor and tooltip handling.
        if (control is not (ButtonBase or MenuItem or ComboBox or ListBoxItem or TabItem))
            return;

        // Repeat buttons are left untouched.
        if (control is RepeatButton)
        {
            return;
        }

        ApplyCursor(control);

        // Avoid duplicate subscriptions from repeated Loaded callbacks.
        control.IsEnabledChanged -= OnIsEnabledChanged;
        control.IsEnabledChanged += OnIsEnabledChanged;

        // Keep existing tooltips intact while also showing them on disabled controls.
        ToolTipService.SetShowOnDisabled(control, true);
        ToolTipService.SetInitialShowDelay(control, 500);
        ToolTipService.SetShowDuration(control, 10000);

        // Tooltips set in XAML or by earlier code are kept, and the hover settings above still
        // apply to them.
        if (control.ToolTip is not null)
        {
            return;
        }

        // Chrome buttons are matched by template part name, and the toggle button only counts
        // inside a NavigationView template.
        var semanticName = control.Name switch
        {
            "PART_MinimizeButton" => LocalizationService.Current["Ui.ControlAffordances.OnLoaded.Text01"],
            "PART_MaximizeButton" => LocalizationService.Current["Ui.ControlAffordances.OnLoaded.Text02"],
            "PART_RestoreButton" => LocalizationService.Current["Ui.ControlAffordances.OnLoaded.Text03"],
            "PART_CloseButton" => LocalizationService.Current["Ui.ControlAffordances.OnLoaded.Text04"],
            "PART_ToggleButton" when control.TemplatedParent is Wpf.Ui.Controls.NavigationView =>
                LocalizationService.Current["Ui.ControlAffordances.OnLoaded.Text05"],
            _ => AutomationProperties.GetName(control)
        };

        if (!string.IsNullOrWhiteSpace(semanticName))
        {
            control.SetCurrentValue(FrameworkElement.ToolTipProperty, semanticName);
        }
        else if (control is MenuItem { Header: string } menuItem)
        {
            BindingOperations.SetBinding(menuItem, FrameworkElement.ToolTipProperty, new Binding(nameof(MenuItem.Header))
            {
                Source = menuItem
            });
        }
        else if (control is ContentControl { Content: string } contentControl)
        {
            BindingOperations.SetBinding(contentControl, FrameworkElement.ToolTipProperty, new Binding(nameof(ContentControl.Content))
            {
                Source = contentControl
            });
        }
    }

    // 根据 IsEnabled 切换光标形状：Hand 表示可交互 / Arrow 表示禁用
    private static void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ApplyCursor((Control)sender);
    }

    private static void ApplyCursor(Control control)
    {
        // 必须用 SetCurrentValue 而非 SetValue：
        // Wpf.Ui.Button 等控件的基类会把 Cursor 硬编码为 Arrow（local 值），
        // 导致从外部 SetValue(CursorProperty, ...) 写入被优先级覆盖、光标始终不生效。
        control.SetCurrentValue(FrameworkElement.CursorProperty,
            control.IsEnabled ? Cursors.Hand : Cursors.Arrow);
    }
}
