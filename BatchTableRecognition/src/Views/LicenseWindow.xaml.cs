/*
 * Shows this machine's code for copying and imports a chosen license file by copying it to a fixed
 * license.dat under the shared application data folder.
 */
using Wpf.Ui.Controls;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Views
{
    public partial class LicenseWindow : FluentWindow
    {
        public LicenseWindow()
        {
            // This must run first, because it creates MachineCodeBox before the code is written
            // into it.
            InitializeComponent();
            // 本地生成机器码
            MachineCodeBox.Text = License.Core.Security.MachineCodeProvider.GetMachineCode();
        }

        private void Copy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies whatever the box currently holds, then shows a localized confirmation.
            System.Windows.Clipboard.SetText(MachineCodeBox.Text);
            System.Windows.MessageBox.Show(LocalizationService.Current["Ui.LicenseWindow.Copy_Click.Text01"]);
        }

        private void Import_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 导入授权码文件
            var appDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "BatchTableRecognition");
            // The folder is created on demand so the copy below has a destination.
            if (!System.IO.Directory.Exists(appDataPath)) System.IO.Directory.CreateDirectory(appDataPath);
            var defaultPath = System.IO.Path.Combine(appDataPath, "license.dat");

            var dlg = new Microsoft.Win32.OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                // The chosen file is copied as is, overwriting any existing license.dat;
                // cancelling the dialog leaves that file untouched.
                System.IO.File.Copy(dlg.FileName, defaultPath, true);
                System.Windows.MessageBox.Show(LocalizationService.Current["Ui.LicenseWindow.Import_Click.Text01"]);
            }
        }
    }
}
