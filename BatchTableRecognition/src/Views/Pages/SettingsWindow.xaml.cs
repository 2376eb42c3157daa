/*
 * Binds the settings page to its view model from the service container. Outside the community
 * edition it adds the accuracy panel to the page's root panel. It refreshes the OCR settings on
 * load and whenever the page becomes visible.
 */
using BatchTableRecognition.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Views.Pages
{
    /// <summary>
    /// 设置页 - code-behind（DataContext 在此绑定）
    /// </summary>
    public partial class SettingsWindow : System.Windows.Controls.Page
    {
        public SettingsWindow()
        {
            InitializeComponent();
            var vm = App.Services.GetRequiredService<SettingsViewModel>();
            DataContext = vm;

            // 社区版不含准确性设置面板
            if (!Services.ProductEdition.IsCommunity && Content is System.Windows.Controls.StackPanel settingsContent)
            {
                // Index 1 places the panel right after the first existing child. Nothing is added
                // if the page content is not a StackPanel.
                settingsContent.Children.Insert(1, new Controls.AccuracySettingsPanel());
            }

            // 每次加载设置页面时重新检测 OCR 引擎状态（例如完成部署后自动变绿）
            Loaded += (_, _) => vm.RefreshOcrSettings();

            // 每次显示 Settings 页面都重新检测 OCR 引擎状态（例如完成部署后自动变绿）
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    vm.RefreshOcrSettings();
                }
            };
        }
    }
}
