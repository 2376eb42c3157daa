/*
 * Applies the ContentDialog style found by type key, searched from this dialog's resources upward.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views.Dialogs
{
    public partial class TestDialog : ContentDialog
    {
        public TestDialog()
        {
            InitializeComponent();
            Style = (Style)FindResource(typeof(ContentDialog));
        }
    }
}
