/*
 * A collapsible user panel that gets its view model from the app's service container and toggles
 * that model's login flyout each time the login button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using BatchTableRecognition.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Controls
{
    public partial class UserPanel : UserControl
    {
        /// <summary>
        /// Defaults to true, so the panel starts expanded until a binding or setter changes it.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(UserPanel),
                new PropertyMetadata(true));

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public UserPanel()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<UserPanelViewModel>();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The type check makes the click do nothing if DataContext has been replaced by
            // another object.
            if (DataContext is UserPanelViewModel vm)
            {
                vm.IsFlyoutOpen = !vm.IsFlyoutOpen;
            }
        }
    }
}
