/*
 * Message center page that takes its view model through the constructor, sets it as DataContext
 * before InitializeComponent, and refreshes it each time the page loads.
 */
using System.Windows;
using System.Windows.Controls;
using BatchTableRecognition.ViewModels;

namespace BatchTableRecognition.Views.Pages;

public partial class MessageCenterPage : Page
{
    private readonly MessageCenterViewModel _viewModel;

    public MessageCenterPage(MessageCenterViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Exceptions from the refresh are discarded, so a failed refresh leaves whatever data the
        // view model already held.
        try { await _viewModel.RefreshAsync(); } catch { }
    }
}
