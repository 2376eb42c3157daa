using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BatchTableRecognition.Models.Template;
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Controls;

/// <summary>
/// Shows the template image at a zoom with the detected cells, the anchor and header cells and the
/// document field boxes drawn over it (all in image pixel coordinates). Depending on Mode a click
/// picks the cell under the pointer, or a drag draws a field box that is handed to
/// CreateDocumentFieldCommand.
/// </summary>
public class TableImageViewer : ScrollViewer
{
    /// <summary>
    /// Each ZoomIn multiplies by 1.25: from 1 it reaches 7.45 after nine steps, and the tenth step
    /// is clamped to 8.
    /// </summary>
    private const double ZoomStep = 1.25, MinZoom = 0.05, MaxZoom = 8;
    private readonly Surface _surface;

    public TableImageViewer()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = Brushes.Transparent;
        _surface = new Surface(this);
        Content = _surface;
    }

    /// <summary>
    /// Track properties start null and use their own change callbacks; Register properties only
    /// trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = Track<BitmapSource?>(nameof(Source), OnSourceChanged);
    public static readonly DependencyProperty CellsProperty = Track<IEnumerable?>(nameof(Cells), OnItemsChanged);
    public static readonly DependencyProperty AnchorsProperty = Track<IEnumerable?>(nameof(Anchors), OnItemsChanged);
    public static readonly DependencyProperty HeadersProperty = Track<IEnumerable?>(nameof(Headers), OnItemsChanged);
    public static readonly DependencyProperty DocumentFieldsProperty = Track<IEnumerable?>(nameof(DocumentFields), OnItemsChanged);
    public static readonly DependencyProperty ShowAnchorsProperty = Register(nameof(ShowAnchors), true);
    public static readonly DependencyProperty ShowHeadersProperty = Register(nameof(ShowHeaders), true);
    public static readonly DependencyProperty ShowDocumentFieldsProperty = Register(nameof(ShowDocumentFields), true);
    public static readonly DependencyProperty ModeProperty = Register(nameof(Mode), ViewerMode.Select);
    public static readonly DependencyProperty ZoomProperty = Register(nameof(Zoom), 1.0);
    public static readonly DependencyProperty CreateDocumentFieldCommandProperty = Register<ICommand?>(nameof(CreateDocumentFieldCommand), null);
    /// <summary>
    /// Binds two-way by default, so a click in the viewer writes the picked cell back to the bound
    /// source.
    /// </summary>
    public static readonly DependencyProperty SelectedCellProperty = DependencyProperty.Register(
        nameof(SelectedCell), typeof(TableCell), typeof(TableImageViewer),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((TableImageViewer)d).Redraw()));

    public BitmapSource? Source { get => (BitmapSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public IEnumerable? Cells { get => (IEnumerable?)GetValue(CellsProperty); set => SetValue(CellsProperty, value); }
    public IEnumerable? Anchors { get => (IEnumerable?)GetValue(AnchorsProperty); set => SetValue(AnchorsProperty, value); }
    public IEnumerable? Headers { get => (IEnumerable?)GetValue(HeadersProperty); set => SetValue(HeadersProperty, value); }
    public IEnumerable? DocumentFields { get => (IEnumerable?)GetValue(DocumentFieldsProperty); set => SetValue(DocumentFieldsProperty, value); }
    public bool ShowAnchors { get => (bool)GetValue(ShowAnchorsProperty); set => SetValue(ShowAnchorsProperty, value); }
    public bool ShowHeaders { get => (bool)GetValue(ShowHeadersProperty); set => SetValue(ShowHeadersProperty, value); }
    public bool ShowDocumentFields { get => (bool)GetValue(ShowDocumentFieldsProperty); set => SetValue(ShowDocumentFieldsProperty, value); }
    public ViewerMode Mode { get => (ViewerMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    /// <summary>
    /// ZoomIn, ZoomOut, ActualSize and FitToWindow all pass through this setter and are clamped to
    /// 0.05–8.
    /// </summary>
    public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, Math.Clamp(value, MinZoom, MaxZoom)); }
    /// <summary>Receives the drawn box as a System.Windows.Rect in image pixels.</summary>
    public ICommand? CreateDocumentFieldCommand { get => (ICommand?)GetValue(CreateDocumentFieldCommandProperty); set => SetValue(CreateDocumentFieldCommandProperty, value); }
    public TableCell? SelectedCell { get => (TableCell?)GetValue(SelectedCellProperty); set => SetValue(SelectedCellProperty, value); }

    public void ZoomIn() => Zoom *= ZoomStep;
    public void ZoomOut() => Zoom /= ZoomStep;
    public void ActualSize() => Zoom = 1;

    public void FitToWindow()
    {
        // Before the first layout the viewport size is 0, so fitting would divide into a zero or
        // meaningless zoom.
        if (Source is null || ViewportWidth <= 0 || ViewportHeight <= 0) return;
        // Uses pixel sizes: a 2000×1000 image in an 800×600 viewport gives min(0.4, 0.6) = 0.4.
        Zoom = Math.Min(ViewportWidth / Source.PixelWidth, ViewportHeight / Source.PixelHeight);
    }

    private static DependencyProperty Register<T>(string name, T defaultValue) =>
        DependencyProperty.Register(name, typeof(T), typeof(TableImageViewer),
            new PropertyMetadata(defaultValue, (d, _) => ((TableImageViewer)d).Redraw()));

    private static DependencyProperty Track<T>(string name, PropertyChangedCallback changed) =>
        DependencyProperty.Register(name, typeof(T), typeof(TableImageViewer), new PropertyMetadata(null, changed));

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (TableImageViewer)d;
        viewer.Redraw();
        // A new image is shown whole once the layout knows the viewport size.
        viewer.Dispatcher.BeginInvoke(new Action(viewer.FitToWindow), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (TableImageViewer)d;
        // Unsubscribing the old collection stops it from triggering redraws and from keeping this
        // viewer referenced.
        if (e.OldValue is INotifyCollectionChanged oldItems) oldItems.CollectionChanged -= viewer.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newItems) newItems.CollectionChanged += viewer.OnCollectionChanged;
        viewer.Redraw();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        // Measure is invalidated as well because the surface size depends on Source and Zoom.
        _surface.InvalidateMeasure();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// The drawing surface inside the scroller; its size is the image size times the zoom.
    /// </summary>
    private sealed class Surface : FrameworkElement
    {
        /// <summary>
        /// Frozen so the static pens and brushes can be shared by every viewer instance.
        /// </summary>
        private static readonly Pen CellPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(110, 120, 120, 120)), 1));
        private static readonly Pen AnchorPen = Frozen(new Pen(Brushes.DodgerBlue, 2));
        private static readonly Pen HeaderPen = Frozen(new Pen(Brushes.SeaGreen, 2));
        private static readonly Pen FieldPen = Frozen(new Pen(Brushes.DarkOrange, 2));
        private static readonly Pen SelectedPen = Frozen(new Pen(Brushes.Red, 3));
        private static readonly Brush AnchorFill = Frozen(new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)));
        private static readonly Brush HeaderFill = Frozen(new SolidColorBrush(Color.FromArgb(40, 46, 139, 87)));
        private static readonly Brush FieldFill = Frozen(new SolidColorBrush(Color.FromArgb(40, 255, 140, 0)));
        private readonly TableImageViewer _owner;
        private Point? _dragStart;
        private Point _dragEnd;

        public Surface(TableImageViewer owner)
        {
            _owner = owner;
            Cursor = Cursors.Arrow;
        }

        private double Scale => _owner.Zoom;

        /// <summary>
        /// Sized from pixel counts times zoom, so any DPI stored in the bitmap is ignored and
        /// drawing matches the cell coordinates.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => _owner.Source is { } image
            ? new Size(image.PixelWidth * Scale, image.PixelHeight * Scale)
            : new Size(0, 0);

        protected override void OnRender(DrawingContext dc)
        {
            if (_owner.Source is not { } image) return;
            dc.DrawImage(image, new Rect(0, 0, image.PixelWidth * Scale, image.PixelHeight * Scale));
            // Draw order sets stacking: cells, anchors, headers, fields, then the selection and
            // the drag box on top.
            foreach (var cell in Items<TableCell>(_owner.Cells)) dc.DrawRectangle(null, CellPen, ToView(cell.BoundingBox));
            if (_owner.ShowAnchors)
                foreach (var cell in Items<TableCell>(_owner.Anchors)) dc.DrawRectangle(AnchorFill, AnchorPen, ToView(cell.BoundingBox));
            if (_owner.ShowHeaders)
                foreach (var cell in Items<TableCell>(_owner.Headers)) dc.DrawRectangle(HeaderFill, HeaderPen, ToView(cell.BoundingBox));
            if (_owner.ShowDocumentFields)
                foreach (var field in Items<DocumentField>(_owner.DocumentFields))
                {
                    var box = ToView(field.BoundingBox);
                    dc.DrawRectangle(FieldFill, FieldPen, box);
                    dc.DrawText(new FormattedText(field.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 12, Brushes.DarkOrange, VisualTreeHelper.GetDpi(this).PixelsPerDip),
                        new Point(box.X, Math.Max(0, box.Y - 16)));
                }
            if (_owner.SelectedCell is { } selected) dc.DrawRectangle(null, SelectedPen, ToView(selected.BoundingBox));
            // The drag box is kept in view coordinates and is only converted to image pixels on
            // release.
            if (_dragStart is { } start) dc.DrawRectangle(FieldFill, FieldPen, new Rect(start, _dragEnd));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_owner.Source is null) return;
            var point = e.GetPosition(this);
            switch (_owner.Mode)
            {
                case ViewerMode.DocumentField:
                    _dragStart = _dragEnd = point;
                    // Capture keeps move and release events coming even when the pointer leaves
                    // the surface.
                    CaptureMouse();
                    break;
                // In these modes a click only sets SelectedCell.
                case ViewerMode.Select or ViewerMode.Anchor or ViewerMode.Header:
                    // The first cell containing the point wins; a point outside every cell clears
                    // the selection.
                    _owner.SelectedCell = Items<TableCell>(_owner.Cells)
                        .FirstOrDefault(cell => cell.BoundingBox.Contains((int)(point.X / Scale), (int)(point.Y / Scale)));
                    break;
            }
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragStart is null) return;
            _dragEnd = e.GetPosition(this);
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragStart is not { } start) return;
            // The drag state is cleared before the command runs, so a command that redraws or
            // reenters sees no drag in progress.
            _dragStart = null;
            ReleaseMouseCapture();
            InvalidateVisual();
            // Rect built from two points is normalised, so dragging up or left gives a positive
            // width and height.
            var box = new Rect(start, e.GetPosition(this));
            // A box under 4 px on either side is taken for a stray click.
            if (box.Width < 4 || box.Height < 4) return;
            // Converted to image pixels without rounding: at zoom 2, a 100×40 view box becomes
            // 50×20.
            var region = new Rect(box.X / Scale, box.Y / Scale, box.Width / Scale, box.Height / Scale);
            if (_owner.CreateDocumentFieldCommand is { } command && command.CanExecute(region))
                command.Execute(region);
        }

        private Rect ToView(OpenCvSharp.Rect r) => new(r.X * Scale, r.Y * Scale, r.Width * Scale, r.Height * Scale);

        /// <summary>
        /// A null source gives an empty sequence, and items of another type are skipped.
        /// </summary>
        private static IEnumerable<T> Items<T>(IEnumerable? source) => source?.OfType<T>() ?? Enumerable.Empty<T>();

        private static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }
    }
}
