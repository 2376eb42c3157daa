/*
 * Wraps the login view in a dialog and, after loading its markup, applies the application-wide
 * ContentDialog style looked up by type key.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views.Dialogs
{
    /// <summary>
    /// 登录弹窗：把 LoginView 用 ContentDialog 包起来
    /// </summary>
    public partial class LoginDialog : ContentDialog
    {
        public LoginDialog()
        {
            InitializeComponent();
            Style = (Style)Application.Current.FindResource(typeof(ContentDialog));
        }
    }
}
