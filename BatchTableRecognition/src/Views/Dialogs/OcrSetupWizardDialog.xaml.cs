/*
 * Styles the wizard dialog and lets its view model close it. On each DataContext change, the
 * dialog moves its RequestClose handler from the old view model to the new one. A request hides
 * the dialog with no result.
 */
using System.Windows;
using BatchTableRecognition.ViewModels;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views.Dialogs
{
    public partial class OcrSetupWizardDialog : ContentDialog
    {
        public OcrSetupWizardDialog()
        {
            InitializeComponent();
            Style = (Style)Application.Current.FindResource(typeof(ContentDialog));
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching keeps a replaced view model from closing this dialog.
            if (e.OldValue is OcrSetupWizardViewModel oldVm)
                oldVm.RequestClose -= CloseFromViewModel;
            if (e.NewValue is OcrSetupWizardViewModel newVm)
                newVm.RequestClose += CloseFromViewModel;
        }

        private void CloseFromViewModel()
        {
            Hide(ContentDialogResult.None);
        }
    }
}
