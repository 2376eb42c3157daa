/*
 * Drives the template page: it resolves its view model and adds a button that opens the accuracy
 * results window for the current grid. It passes the zoom buttons through to the image viewer and
 * loads a dropped image file as the template image. Wheel input over the workflow area goes first
 * to an inner scroll viewer that can still move that way. Only when none can does the outer viewer
 * scroll, by a distance taken from the system wheel setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BatchTableRecognition.ViewModels;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Views.Pages
{
    /// <summary>
    /// 模板管理页 code-behind
    /// </summary>
    public partial class TemplateRecognitionView : Page
    {
        /// <summary>构造函数</summary>
        public TemplateRecognitionView()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<TemplateRecognitionViewModel>();

            // 在编辑区顶部放置准确性明细按钮
            if (WorkflowScrollViewer.Content is StackPanel editSection)
            {
                // Added only when the scroll viewer's content is a StackPanel, at index 0 above
                // the existing editing controls.
                var detailsButton = new Button
                {
                    Content = Localization.AccuracyText.Get("Details"),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                detailsButton.Click += (_, _) =>
                {
                    var vm = DataContext as TemplateRecognitionViewModel;
                    var grid = vm?.CurrentGrid;
                    // With no current grid the window opens on an empty array; it is modal and
                    // owned by this page's window.
                    new Windows.AccuracyResultsWindow(grid is null
                        ? Array.Empty<Models.TableGrid.ComplexTableGrid>()
                        : new[] { grid }) { Owner = Window.GetWindow(this) }.ShowDialog();
                };
                editSection.Children.Insert(0, detailsButton);
            }
        }

        /// <summary>放大图片</summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) => Viewer.ZoomIn();

        /// <summary>缩小图片</summary>
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => Viewer.ZoomOut();

        /// <summary>适合窗口</summary>
        private void Fit_Click(object sender, RoutedEventArgs e) => Viewer.FitToWindow();

        /// <summary>实际大小</summary>
        private void ActualSize_Click(object sender, RoutedEventArgs e) => Viewer.ActualSize();

        private void WorkflowScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer || e.Delta == 0)
            {
                return;
            }

            // 内部容器还有自己的滚动能力时交还它处理；容器已经没有可用滚动空间时继续驱动页面。
            var innerScrollViewer = FindVisualParent<ScrollViewer>(e.OriginalSource as DependencyObject);
            if (innerScrollViewer is not null
                && !ReferenceEquals(innerScrollViewer, scrollViewer)
                && CanScrollVertically(innerScrollViewer, e.Delta))
            {
                return;
            }

            if (!CanScrollVertically(scrollViewer, e.Delta))
            {
                return;
            }

            var scrollLines = SystemParameters.WheelScrollLines;
            // Zero lines means wheel scrolling is turned off, so the event is left for default
            // handling.
            if (scrollLines == 0)
            {
                return;
            }

            // A negative setting means page-wise scrolling: 90% of the viewport. Otherwise each
            // 120-unit notch moves 16 units per line, at least 16. For example, 3 lines and Delta
            // -120 scroll 48 down; Delta 240 scrolls 96 up.
            var wheelScrollDistance = scrollLines < 0
                ? scrollViewer.ViewportHeight * 0.9
                : Math.Max(16.0, scrollLines * 16.0) * Math.Abs(e.Delta / 120.0);
            var targetOffset = scrollViewer.VerticalOffset
                + (e.Delta < 0 ? wheelScrollDistance : -wheelScrollDistance);
            scrollViewer.ScrollToVerticalOffset(targetOffset);

            // Marking the event handled keeps the viewer's own wheel handling from scrolling a
            // second time.
            e.Handled = true;
        }

        /// <summary>
        /// A downward wheel (delta at or below zero) needs the offset more than half a unit short
        /// of ScrollableHeight. An upward wheel needs the offset above 0.5. The half-unit margin
        /// absorbs fractional offsets.
        /// </summary>
        private static bool CanScrollVertically(ScrollViewer scrollViewer, int wheelDelta) =>
            wheelDelta <= 0
                ? scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight - 0.5
                : scrollViewer.VerticalOffset > 0.5;

        /// <summary>
        /// Starts at the source itself, so the source counts if it is a T; it returns null once the
        /// root is passed without a match.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? source) where T : DependencyObject
        {
            for (var current = source; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (current is T typed)
                {
                    return typed;
                }
            }

            return null;
        }

        private static readonly string[] SupportedExtensions = [".jpg", ".jpeg", ".png", ".bmp"];

        /// <summary>拖到预览区移动光标时高亮提示</summary>
        private void PreviewHost_DragOver(object sender, DragEventArgs e)
        {
            // Accepted when any dropped path has a supported extension; the drop hint is shown
            // only in that case.
            var paths = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? e.Data.GetData(DataFormats.FileDrop) as string[]
                : null;
            var accept = paths is not null && paths.Any(IsImage);
            e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
            DropHint.Visibility = accept ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        /// <summary>松手 → 把拖入的第一张图片载入为模板图片</summary>
        private async void PreviewHost_Drop(object sender, DragEventArgs e)
        {
            DropHint.Visibility = Visibility.Collapsed;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            {
                return;
            }

            // Only the first supported image in the drop is loaded; the other files are ignored.
            var path = paths.FirstOrDefault(IsImage);
            if (path is null)
            {
                return;
            }

            if (DataContext is not TemplateRecognitionViewModel vm)
            {
                return;
            }

            e.Handled = true;
            await vm.LoadTemplateImageAsync(path);
        }

        /// <summary>
        /// Compares the lowercased extension, so ".PNG" matches; a path with no extension matches
        /// nothing.
        /// </summary>
        private static bool IsImage(string path) =>
            SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    }
}
