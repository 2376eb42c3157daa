/*
 * Hosts the login form with a view model resolved from the application's service container. A link
 * opens the privacy policy, and the Enter and Escape keys run the view model's login and cancel
 * commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BatchTableRecognition.Services;
using BatchTableRecognition.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Views.Dialogs
{
    /// <summary>
    /// 登录视图（嵌在 LoginDialog 里）
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<LoginDialogViewModel>();
        }

        /// <summary>「随时可查看」链接：打开《隐私政策》弹窗</summary>
        private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            App.Services.GetRequiredService<PrivacyPolicyService>().Show(false);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                // A key runs its command only when that command exists and reports that it can
                // execute; otherwise the key is ignored. base.OnKeyDown runs first, so the base
                // handling still sees every key.
                case Key.Return when DataContext is LoginDialogViewModel vm
                                     && (vm.LoginCommand?.CanExecute(null) ?? false):
                    vm.LoginCommand.Execute(null);
                    break;
                case Key.Escape when DataContext is LoginDialogViewModel vm
                                     && (vm.CancelCommand?.CanExecute(null) ?? false):
                    vm.CancelCommand.Execute(null);
                    break;
            }
        }
    }
}
