/*
 * A WPF view model for building and running table-recognition templates. It loads a template
 * image, detects its table grid and OCR text, and lets the user mark anchor cells, header cells
 * and free document regions. These can be saved as named templates, reapplied later, and run over
 * a batch of images and PDF pages into an .xlsx path. Loading or applying a template fills
 * CurrentGrid, _templateOcrWords, _templateImageSize and _templateThumb, which selection,
 * snapshots and the batch compatibility check read later. Anchors, Tables and DocumentFields form
 * the shared selection; their change events refresh HasSelection, the suspicious-cell list and
 * command availability. A batch run passes entitlement and OCR checks, a per-file compatibility
 * pass and an output prompt, then calls the recognition service and ends in ShowBatchResultAsync.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using BatchTableRecognition.Controls;
using BatchTableRecognition.Core;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Core.Extensions;
using BatchTableRecognition.Models.Template;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Views;
using BatchTableRecognition.Views.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OpenCvSharp;
using Wpf.Ui.Controls;
using Timer = System.Timers.Timer;
using Point = System.Windows.Point;
using Rect = OpenCvSharp.Rect;
using Size = System.Drawing.Size;

namespace BatchTableRecognition.ViewModels
{
    public partial class TemplateRecognitionViewModel : ObservableObject
    {
        /// <summary>
        /// Cells whose confidence is below this value count as low confidence, both in
        /// RefreshSuspiciousCells and in ConfidenceLevel. It is a plain property with no change
        /// notification, so assigning it does not refresh either of them by itself.
        /// </summary>
        public double LowConfidenceThreshold { get; set; } = 0.6;
        /// <summary>
        /// Rebuilt from scratch by RefreshSuspiciousCells. It holds the anchor and header cells
        /// that are flagged abnormal or fall below the threshold, and never document fields.
        /// </summary>
        public ObservableCollection<TableCell> SuspiciousCells { get; } =
            new ObservableCollection<TableCell>();

        /// <summary>
        /// Anchors, Tables and DocumentFields together are the current template selection. Every
        /// mutation raises CollectionChanged, which the constructor wires to
        /// NotifySelectionCommands. Their order is the order CreateTemplateSnapshot writes and the
        /// order RebindSelection pairs by index.
        /// </summary>
        public ObservableCollection<TableCell> Anchors { get; } = new ObservableCollection<TableCell>();
        public ObservableCollection<TableCell> Tables { get; } = new ObservableCollection<TableCell>();
        public ObservableCollection<DocumentField> DocumentFields { get; } =
            new ObservableCollection<DocumentField>();

        /// <summary>
        /// Words returned by the full-page OCR of the template image. DocumentFieldExtractor reads
        /// the text of new and reapplied document fields from these. They are reset to empty
        /// whenever the loaded template is discarded.
        /// </summary>
        private IReadOnlyList<OcrWord> _templateOcrWords = Array.Empty<OcrWord>();
        /// <summary>
        /// Absolute paths of the images queued for the batch; AddToPendingFilesAsync compares them
        /// ignoring case.
        /// </summary>
        public ObservableCollection<string> PendingFiles { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Maps each queued page image produced from a PDF to the PDF it came from, keyed ignoring
        /// case. It lets AddToPendingFilesAsync skip a PDF whose pages are already queued, and lets
        /// BatchRecognize tell which queued paths are PDF pages. An entry is removed together with
        /// its PendingFiles entry.
        /// </summary>
        private readonly Dictionary<string, string> _pendingGeneratedPageSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [ObservableProperty] private string status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.status.Text01"];
        [ObservableProperty] private string elapsedTime = LocalizationService.Current["Ui.TemplateRecognitionViewModel.elapsedTime.Text01"];
        [ObservableProperty] private string progressText = string.Empty;
        [ObservableProperty] private bool showAnchors = true;

        [ObservableProperty] private bool showHeaders = true;

        [ObservableProperty] private bool showDocumentFields = true;
        /// <summary>
        /// Select is the normal mode; BeginDocumentFieldSelection switches to DocumentField and
        /// CreateDocumentField switches back.
        /// </summary>
        [ObservableProperty] private ViewerMode viewerMode = ViewerMode.Select;
        /// <summary>
        /// IsBusy is also the CanExecute source of CancelRecognizeCommand, so cancel is enabled
        /// only while busy. Recognize, save and update are re-queried whenever IsBusy flips because
        /// CanRecognize includes !IsBusy.
        /// </summary>
        [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(BatchRecognizeCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelRecognizeCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
        [NotifyCanExecuteChangedFor(nameof(UpdateTemplateCommand))]
        private bool isBusy;

        [ObservableProperty] private bool isIndeterminate;
        [ObservableProperty] private double progress;
        [ObservableProperty] private string lastOutputPath;

        [ObservableProperty] private bool hasSelection;
        [ObservableProperty] private BitmapImage currentImage;

        [ObservableProperty] private DocumentField selectedDocumentField;
        /// <summary>
        /// The detected grid of the loaded template image. It is null until an image is loaded and
        /// after a failed load. HasTemplate tests it, so assigning it re-evaluates the commands
        /// listed here.
        /// </summary>
        [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SetAnchorCommand))]
        [NotifyCanExecuteChangedFor(nameof(SetTableHeaderCommand))]
        [NotifyCanExecuteChangedFor(nameof(BeginDocumentFieldSelectionCommand))]
        [NotifyCanExecuteChangedFor(nameof(BatchRecognizeCommand))]
        private ComplexTableGrid currentGrid;

        /// <summary>
        /// Backing field for SelectedCell, whose setter is written by hand rather than generated.
        /// </summary>
        private TableCell _selectedCell;
        /// <summary>
        /// Created for each batch run and disposed and cleared in that run's finally block;
        /// CancelRecognize signals it while it exists.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _templateImagePath;
        /// <summary>
        /// Pixel size of the image the template cells were detected on.
        /// CheckTemplateCompatibilityAsync and StartBatchOcr use it to scale template boxes to each
        /// target image. Snapshots store it as ImageWidth and ImageHeight.
        /// </summary>
        private Size _templateImageSize;
        /// <summary>
        /// A reduced copy of the template image, handed to the template store on save. The view
        /// model owns it and disposes the previous Mat before replacing it.
        /// </summary>
        private Mat _templateThumb;

        /// <summary>
        /// Id of the template last applied or saved, which UpdateTemplate overwrites. It is cleared
        /// when a new image is loaded or that template is deleted.
        /// </summary>
        [NotifyCanExecuteChangedFor(nameof(UpdateTemplateCommand))]
        [ObservableProperty]
        private string appliedTemplateId;

        /// <summary>
        /// The entry chosen in the template list. It enables ApplyTemplate and DeleteTemplate, and
        /// is independent of AppliedTemplateId.
        /// </summary>
        [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ApplyTemplateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteTemplateCommand))]
        private TemplateLibraryItem selectedTemplate;

        private readonly IRecognitionService _recognitionService;
        private readonly IOcrEngineFactory _ocrFactory;
        private readonly ITemplateStore _templateStore;
        private readonly EntitlementPolicyService _entitlements;
        private readonly IImageService _imageService = new ImageService(null);
        private readonly AppDialogService _dialog = new();
        /// <summary>
        /// Rebuilt by ReloadTemplates with new item objects each time.
        /// </summary>
        public ObservableCollection<TemplateLibraryItem> SavedTemplates { get; } = new ObservableCollection<TemplateLibraryItem>();

        public TemplateRecognitionViewModel(
            IRecognitionService recognitionService,
            IOcrEngineFactory ocrFactory,
            ITemplateStore templateStore,
            EntitlementPolicyService entitlements)
        {
            _recognitionService = recognitionService;
            _ocrFactory = ocrFactory;
            _templateStore = templateStore;
            _entitlements = entitlements;
            // Collection mutations do not pass through generated property setters, so without
            // these handlers HasSelection and the CanExecute states of selection-dependent
            // commands would go stale.
            Anchors.CollectionChanged += (_, _) => NotifySelectionCommands();
            Tables.CollectionChanged += (_, _) => NotifySelectionCommands();
            DocumentFields.CollectionChanged += (_, _) => NotifySelectionCommands();
            // Fills the template list once at construction; later saves, updates and deletes call
            // ReloadTemplates again.
            ReloadTemplates();
        }

        /// <summary>
        /// Recomputes HasSelection, re-queries the commands whose CanExecute depends on selection
        /// counts, then rebuilds the suspicious list. It runs on every Add, Remove, Clear or
        /// Replace in any of the three collections, so a Clear followed by ten Adds runs it eleven
        /// times.
        /// </summary>
        private void NotifySelectionCommands()
        {
            HasSelection = Anchors.Count > 0 || Tables.Count > 0 || DocumentFields.Count > 0;
            BatchRecognizeCommand.NotifyCanExecuteChanged();
            SaveTemplateCommand.NotifyCanExecuteChanged();
            UpdateTemplateCommand.NotifyCanExecuteChanged();
            CopyFieldConfigurationCommand.NotifyCanExecuteChanged();
            RefreshSuspiciousCells();
        }

        public int SuspiciousCount => SuspiciousCells.Count;

        /// <summary>
        /// With the default threshold 0.6, a header cell at confidence 0.55 is added. One at 0.7 is
        /// added only if IsAbnormal is set. A cell without a confidence value is added only when
        /// abnormal. Document fields are never examined.
        /// </summary>
        public void RefreshSuspiciousCells()
        {
            SuspiciousCells.Clear();

            var allSelected = Anchors.Concat(Tables);

            foreach (var cell in allSelected)
            {
                var lowConfidence =
                    cell.HasConfidence &&
                    cell.Confidence < LowConfidenceThreshold;

                if (cell.IsAbnormal || lowConfidence)
                {
                    SuspiciousCells.Add(cell);
                }
            }

            // SuspiciousCount is computed from the collection, so its change has to be announced
            // by hand after the rebuild.
            OnPropertyChanged(nameof(SuspiciousCount));
        }

        /// <summary>
        /// Assigning through SelectedCell also notifies OnCellSelected subscribers. A null argument
        /// is ignored, so the current selection stays.
        /// </summary>
        [RelayCommand]
        private void LocateCell(TableCell cell)
        {
            if (cell == null)
            {
                return;
            }

            SelectedCell = cell;
            Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LocateCell.Text01", ("p0", cell.RowIndex), ("p1", cell.ColumnIndex)
            );
        }

        [RelayCommand]
        private void ClearSelection()
        {
            SelectedCell = null;
        }

        public IReadOnlyList<string> DocumentFieldTypeOptions => DocumentFieldTypes.All;

        [RelayCommand]
        private void ToggleShowAnchors()
        {
            ShowAnchors = !ShowAnchors;
        }

        [RelayCommand]
        private void ToggleShowHeaders()
        {
            ShowHeaders = !ShowHeaders;
        }

        /// <summary>
        /// Only switches the viewer mode and status. CreateDocumentField takes the region and sets
        /// the mode back to Select.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasTemplate))]
        private void BeginDocumentFieldSelection()
        {
            ViewerMode = ViewerMode.DocumentField;
            Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.BeginDocumentFieldSelection.Text01"];
        }

        /// <summary>
        /// The mode is restored before the prompt, so a canceled prompt still leaves selection
        /// mode. Region coordinates are rounded, X and Y are clamped to at least 0, and width and
        /// height to at least 1. For example, (-3.4, 10.6, 0.3, 20.2) becomes X 0, Y 11, W 1, H 20.
        /// The text comes from DocumentFieldExtractor over the template OCR words, which are empty
        /// when no template image has been read.
        /// </summary>
        [RelayCommand]
        private async Task CreateDocumentField(System.Windows.Rect region)
        {
            ViewerMode = ViewerMode.Select;
            var name = await _dialog.PromptAsync(LocalizationService.Current["Ui.TemplateRecognitionViewModel.CreateDocumentField.Text01"],
                LocalizationService.Current["Ui.TemplateRecognitionViewModel.CreateDocumentField.Text02"], LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CreateDocumentField.Text03", ("p0", DocumentFields.Count + 1)));
            // A null or blank name cancels without adding a field; otherwise the name is trimmed.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var field = DocumentFieldExtractor.Extract(
                new DocumentField
                {
                    Name = name.Trim(),
                    X = Math.Max(0, (int)Math.Round(region.X)),
                    Y = Math.Max(0, (int)Math.Round(region.Y)),
                    W = Math.Max(1, (int)Math.Round(region.Width)),
                    H = Math.Max(1, (int)Math.Round(region.Height)),
                },
                _templateOcrWords);

            DocumentFields.Add(field);
            SelectedDocumentField = field;
            SelectedCell = null;
            // The status shows either the extractor's error or the text it read, depending on
            // IsAbnormal.
            Status = field.IsAbnormal
                ? LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CreateDocumentField.Text04", ("p0", field.Name), ("p1", field.Error))
                : LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CreateDocumentField.Text05", ("p0", field.Name), ("p1", field.Text));
        }

        /// <summary>
        /// SelectedDocumentField is cleared only when it is the very instance removed (reference
        /// comparison), so a different selection is left untouched.
        /// </summary>
        [RelayCommand]
        private void RemoveDocumentField(DocumentField field)
        {
            if (field == null)
            {
                return;
            }

            DocumentFields.Remove(field);
            if (ReferenceEquals(SelectedDocumentField, field))
            {
                SelectedDocumentField = null;
            }

            Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.RemoveDocumentField.Text01", ("p0", field.Name));
        }

        /// <summary>
        /// Computed from CurrentGrid, so OnCurrentGridChanged raises its change notification by
        /// hand.
        /// </summary>
        public ObservableCollection<TableCell> Cells => CurrentGrid?.Cells;

        partial void OnCurrentGridChanged(ComplexTableGrid value)
        {
            OnPropertyChanged(nameof(Cells));
        }

        /// <summary>
        /// CanExecute for the commands that need a detected grid.
        /// </summary>
        private bool HasTemplate()
        {
            return CurrentGrid != null;
        }

        /// <summary>
        /// Requires at least one anchor, header or document field and no running operation; it also
        /// gates saving.
        /// </summary>
        private bool CanRecognize()
        {
            return (Anchors.Count > 0 || Tables.Count > 0 || DocumentFields.Count > 0) && !IsBusy;
        }

        /// <summary>
        /// The same count test as CanRecognize without the busy check, so copying works during a
        /// run.
        /// </summary>
        private bool HasFieldSelection()
        {
            return Anchors.Count > 0 || Tables.Count > 0 || DocumentFields.Count > 0;
        }

        /// <summary>
        /// Also requires that the applied id still names an entry in SavedTemplates, so a template
        /// removed from the list cannot be overwritten.
        /// </summary>
        private bool CanUpdateTemplate()
        {
            return CanRecognize() &&
                   !string.IsNullOrWhiteSpace(AppliedTemplateId) &&
                   SavedTemplates.Any(item => item.Id == AppliedTemplateId);
        }

        private bool HasSelectedTemplate()
        {
            return SelectedTemplate != null;
        }

        /// <summary>
        /// Every assignment, even of the same cell, raises the three dependent properties and
        /// OnCellSelected, because the result of SetProperty is not checked.
        /// </summary>
        public TableCell SelectedCell
        {
            get => _selectedCell;
            set
            {
                SetProperty(ref _selectedCell, value);
                OnPropertyChanged(nameof(ConfidenceLevel));
                OnPropertyChanged(nameof(ConfidenceText));
                OnPropertyChanged(nameof(SelectedCellRole));

                OnCellSelected?.Invoke(value);
            }
        }

        /// <summary>
        /// Raised by the SelectedCell setter with the new value, including null.
        /// </summary>
        public event Action<TableCell> OnCellSelected;

        /// <summary>
        /// Cases are tried in order. No cell or no confidence gives Unknown, and an abnormal cell
        /// is Low regardless of its score. Otherwise the score is compared with
        /// LowConfidenceThreshold and then with 0.85. With the default 0.6, a score of 0.5 gives
        /// Low, 0.7 gives Medium and 0.9 gives High.
        /// </summary>
        public string ConfidenceLevel => SelectedCell switch
        {
            null => "Unknown",
            { HasConfidence: false } => "Unknown",
            { IsAbnormal: true } => "Low",
            var cell when cell.Confidence < LowConfidenceThreshold => "Low",
            var cell when cell.Confidence < 0.85 => "Medium",
            _ => "High"
        };

        public string ConfidenceText =>
            SelectedCell?.ConfidenceText ?? "—";

        /// <summary>
        /// The role is decided by membership, anchors first, so a cell present in both Anchors and
        /// Tables reports as an anchor. Any other cell gets the third label.
        /// </summary>
        public string SelectedCellRole
        {
            get
            {
                if (SelectedCell == null)
                {
                    return string.Empty;
                }

                if (Anchors.Contains(SelectedCell))
                {
                    return LocalizationService.Current["Ui.TableCellSelectorViewModel.RoleName.Text01"];
                }

                if (Tables.Contains(SelectedCell))
                {
                    return LocalizationService.Current["Ui.TableCellSelectorViewModel.RoleName.Text02"];
                }

                return LocalizationService.Current["Ui.TemplateRecognitionViewModel.SelectedCellRole.Text01"];
            }
        }

        /// <summary>
        /// OCR configuration is checked before the file picker opens, so the user is sent to setup
        /// instead of choosing a file that cannot be processed. A canceled picker does nothing.
        /// </summary>
        [RelayCommand]
        private async Task LoadModelAsync()
        {
            var ocrConfigError = _ocrFactory.GetCurrentConfigError();
            if (ocrConfigError != null)
            {
                await _dialog
                    .OfferOcrSetupWizardAsync(ocrConfigError, _ocrFactory.Current.Key);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = LocalizationService.Current["Ui.FileRecognitionViewModel.Import.Text01"]
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await LoadTemplateImageAsync(dialog.FileName);
        }

        /// <summary>
        /// A public entry that repeats the path and OCR configuration checks, so it can be called
        /// without LoadModelAsync. A missing or nonexistent path returns silently.
        /// </summary>
        public async Task LoadTemplateImageAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            var ocrConfigError = _ocrFactory.GetCurrentConfigError();
            if (ocrConfigError != null)
            {
                await _dialog.OfferOcrSetupWizardAsync(ocrConfigError, _ocrFactory.Current.Key);
                return;
            }

            // Loading a new image detaches the view from any applied template, so UpdateTemplate
            // cannot overwrite a saved template with another image's selection.
            AppliedTemplateId = null;
            // The old selections refer to cells of the old grid, so they are dropped together with
            // the grid, the OCR words and the template list selection.
            if (Anchors.Count > 0 || Tables.Count > 0 || DocumentFields.Count > 0 || CurrentGrid != null)
            {
                Anchors.Clear();
                Tables.Clear();
                DocumentFields.Clear();
                SelectedCell = null;
                SelectedDocumentField = null;
                CurrentGrid = null;
                SelectedTemplate = null;
                _templateOcrWords = Array.Empty<OcrWord>();
            }

            var sw = Stopwatch.StartNew();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the elapsed text is
            // written through the dispatcher every 100 ms until the finally block stops the timer.
            var timer = new Timer(100);
            timer.Elapsed += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ElapsedTime = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text01", ("p0", sw.Elapsed.TotalSeconds));
                });
            };
            timer.Start();
            try
            {
                IsBusy = true;
                IsIndeterminate = true;
                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text02"];

                // The loaded, corrected Mat feeds the displayed bitmap, the thumbnail, grid
                // detection and OCR.
                var src = await _imageService.LoadAndCorrectAsync(path);

                CurrentImage = src.MatToBitmapImage();

                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text03"];

                _templateImagePath = path;
                _templateImageSize = new Size(src.Width, src.Height);
                _templateThumb?.Dispose();
                // The thumbnail is limited to 400 pixels wide, with the height scaled by integer
                // arithmetic; for example, 1600 × 1200 becomes 400 × 300. Narrower images are
                // cloned rather than kept as the source Mat.
                _templateThumb = src.Width > 400 ? src.Resize(new OpenCvSharp.Size(400, src.Height * 400 / src.Width)) : src.Clone();

                CurrentGrid = await _imageService.GetComplexTableGridAsync(src);

                // A grid with fewer than two cells is treated as no table. Returning here still
                // runs the finally block, which stops the timer and clears IsBusy, but CurrentGrid
                // keeps the small grid.
                if (CurrentGrid == null || CurrentGrid.Cells.Count < 2)
                {
                    Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text04"];

                    await _dialog.Error(LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text05"] +
                        LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text06"] +
                        LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text07"] +
                        LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text08"], LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text03"]);
                    return;
                }

                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text09"];

                // Full-page OCR fills the text of the grid cells and returns the words, which are
                // kept for document field extraction.
                _templateOcrWords = await CurrentGrid.FillCellsTextByFullOcr(
                    src,
                    _ocrFactory.Current);
                RefreshSuspiciousCells();

                // Row and column counts are numbers of distinct indexes rather than cell counts;
                // they only feed the status text.
                var rowCount = CurrentGrid.Cells.Select(c => c.RowIndex).Distinct().Count();
                var colCount = CurrentGrid.Cells.Select(c => c.ColumnIndex).Distinct().Count();

                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text10", ("p0", Path.GetFileNameWithoutExtension(path)), ("p1", rowCount), ("p2", colCount)
                );
            }
            catch (Exception ex)
            {
                // Any failure during loading discards the grid so the grid-dependent commands are
                // disabled. The image, path and size already set remain.
                CurrentGrid = null;
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text11", ("p0", ex.Message));

                await _dialog.Error(
                    LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text12", ("p0", ex.Message)) +
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text13"],
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text14"]);
            }
            finally
            {
                // Runs on success, early return and failure alike: the timer is stopped, the final
                // elapsed value is written directly and IsBusy is reset.
                sw.Stop();
                timer.Stop();
                ElapsedTime = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text01", ("p0", sw.Elapsed.TotalSeconds));
                IsBusy = false;
            }
        }

        /// <summary>
        /// The command is enabled whenever a grid exists, but a grid of fewer than two cells is
        /// rejected here with an info dialog.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasTemplate))]
        private async Task SetAnchorAsync()
        {
            if (CurrentGrid == null || CurrentGrid.Cells.Count < 2)
            {
                await _dialog.Info(LocalizationService.Current["Ui.TemplateRecognitionViewModel.SetAnchorAsync.Text01"], LocalizationService.Current["Ui.TemplateRecognitionViewModel.SetAnchorAsync.Text02"]);
                return;
            }

            // The selector receives the grid and the current Anchors. On confirmation its
            // SelectedCells replace the whole collection in row-then-column order; cancel leaves
            // Anchors unchanged. This row-major order is what snapshots save.
            var vm = new TableCellSelectorViewModel(CurrentGrid, SelectorMode.Anchor, Anchors);
            var win = new TableCellSelectorWindow(vm) { Owner = Application.Current.MainWindow };

            if (win.ShowDialog() == true)
            {
                var sorted = vm.SelectedCells.OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex);
                Anchors.Clear();
                foreach (var c in sorted)
                {
                    Anchors.Add(c);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(HasTemplate))]
        private async Task SetTableHeader()
        {
            if (CurrentGrid == null || CurrentGrid.Cells.Count < 2)
            {
                await _dialog.Info(LocalizationService.Current["Ui.TemplateRecognitionViewModel.SetAnchorAsync.Text01"], LocalizationService.Current["Ui.TemplateRecognitionViewModel.SetTableHeader.Text01"]);
                return;
            }

            // The same flow as SetAnchorAsync, but filling Tables with header cells.
            var vm = new TableCellSelectorViewModel(CurrentGrid, SelectorMode.TableHeader, Tables);
            var win = new TableCellSelectorWindow(vm) { Owner = Application.Current.MainWindow };

            if (win.ShowDialog() == true)
            {
                var sorted = vm.SelectedCells.OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex);
                Tables.Clear();
                foreach (var c in sorted)
                {
                    Tables.Add(c);
                }
            }
        }

        /// <summary>
        /// Builds a heading line, then one line per anchor, per header and per document field in
        /// that order. The lines are joined with the platform newline and placed on the clipboard.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasFieldSelection))]
        private void CopyFieldConfiguration()
        {
            var lines = new List<string>
            {
                LocalizationService.Current["Ui.TemplateRecognitionViewModel.CopyFieldConfiguration.Text01"]
            };
            lines.AddRange(Anchors.Select(cell =>
                LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CopyFieldConfiguration.Text02", ("p0", cell.EffectiveExportName), ("p1", cell.Text), ("p2", cell.Display))));
            lines.AddRange(Tables.Select(cell =>
                LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CopyFieldConfiguration.Text03", ("p0", cell.EffectiveExportName), ("p1", cell.Text),
                        ("p2", cell.Display))));
            lines.AddRange(DocumentFields.Select(field =>
                LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CopyFieldConfiguration.Text04", ("p0", field.FieldType), ("p1", field.Name),
                        ("p2", field.Text), ("p3", field.Display))));
            // Clipboard access can throw while another process holds the clipboard, so a failure
            // becomes an error toast instead of an exception.
            try
            {
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
                _dialog.ToastSuccess(LocalizationService.Current["Ui.TemplateRecognitionViewModel.CopyFieldConfiguration.Text05"]);
            }
            catch (Exception ex)
            {
                _dialog.ToastError(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.CopyResults.Text02", ("p0", ex.Message)));
            }
        }

        /// <summary>
        /// The chosen files go through AddToPendingFilesAsync, which applies deduplication, PDF
        /// expansion and the batch limit.
        /// </summary>
        [RelayCommand]
        private async Task AddFiles()
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = LocalizationService.Current["Ui.TemplateRecognitionViewModel.AddFiles.Text01"]
            };

            if (dialog.ShowDialog() == true)
            {
                await AddToPendingFilesAsync(dialog.FileNames);
            }
        }

        [RelayCommand]
        private async Task AddFolder()
        {
            var dlg = new OpenFolderDialog
            {
                Title = LocalizationService.Current["Ui.FileRecognitionViewModel.ImportFolder.Text01"],
                Multiselect = false
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var folderPath = dlg.FolderName;
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            // Only files directly inside the folder are listed, without subfolders. They are
            // filtered by these extensions ignoring case and sorted by path ignoring case, so the
            // queue order is stable.
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".pdf"
            };

            var files = Directory.GetFiles(folderPath)
                .Where(f => extensions.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (files.Length == 0)
            {
                _dialog.ToastWarning(LocalizationService.Current["Ui.FileRecognitionViewModel.ImportFolder.Text02"]);
                return;
            }

            await AddToPendingFilesAsync(files);
        }

        /// <summary>
        /// Drops the path and, for a PDF page, its source mapping, so that PDF is no longer blocked
        /// from being queued again.
        /// </summary>
        [RelayCommand]
        private void RemovePendingFile(string path)
        {
            if (path != null)
            {
                PendingFiles.Remove(path);
                _pendingGeneratedPageSources.Remove(path);
            }

        }

        [RelayCommand]
        private void ClearPendingFiles()
        {
            PendingFiles.Clear();
            _pendingGeneratedPageSources.Clear();
        }

        /// <summary>
        /// Paths are made absolute first. Already queued paths, PDFs that already have pages in the
        /// queue, and duplicates are then removed before PDFs are expanded into page images. Each
        /// resulting image is added until the entitlement limit is reached. For example, with limit
        /// 20, 18 queued and 5 new images, 2 are added and 3 are counted as limited, and the
        /// entitlement check is made for 23.
        /// </summary>
        private async Task AddToPendingFilesAsync(IEnumerable<string> paths)
        {
            var context = await _entitlements.GetCurrentAsync(forceRefresh: false);
            var limit = context.Limits.TemplateBatchImages;
            var limitedCount = 0;
            var expanded = await PdfRasterizationService.ExpandAsync(paths
                .Select(Path.GetFullPath)
                .Where(path => !PendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                .Where(path => !PdfRasterizationService.IsPdf(path) || !_pendingGeneratedPageSources.Values.Contains(path, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
            var addedPdfPageCount = 0;
            foreach (var file in expanded.Files)
            {
                var path = file.ImagePath;
                // Expanded page paths can coincide with queued ones, so each image is checked
                // against the queue again.
                if (PendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Null and negative limits both mean no cap. The test compares against the current
                // queue size, so items earlier in the list fill the remaining room first.
                if (limit.HasValue && limit.Value >= 0 && PendingFiles.Count >= limit.Value)
                {
                    limitedCount++;
                    continue;
                }

                if (!PendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    PendingFiles.Add(path);
                    // Only images with a source page number came from a PDF; recording their
                    // origin lets removal and PDF page counting work.
                    if (file.SourcePageNumber is not null)
                    {
                        _pendingGeneratedPageSources[path] = file.SourcePath;
                        addedPdfPageCount++;
                    }
                }
            }

            // Expansion failures do not stop the other files; only the failure count and the first
            // reason are shown.
            if (expanded.Failures.Count > 0)
            {
                _dialog.ToastError(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.AddToPendingFilesAsync.Text01", ("p0", expanded.Failures.Count), ("p1", expanded.Failures[0].Reason)
                ));
            }

            if (addedPdfPageCount > 0)
            {
                _dialog.ToastSuccess(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text06", ("p0", addedPdfPageCount)));
            }

            // Images skipped by the limit lead to an entitlement decision for the full wanted
            // count, which the dialog service presents.
            if (limitedCount > 0)
            {
                var decision = await _entitlements.CheckBatchAsync(
                    templateBatch: true, PendingFiles.Count + limitedCount);
                await _dialog.OfferEntitlementAsync(decision);
            }
        }

        /// <summary>
        /// Checks run in order: some selection exists, the current OCR engine is allowed, and OCR
        /// is configured. Then files are gathered, the batch size is allowed, the files pass the
        /// compatibility check or the user overrides it, and an output path is chosen. Any refusal
        /// or cancel returns before recognition starts.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRecognize))]
        private async Task BatchRecognize()
        {
            if (Tables.Count == 0 && Anchors.Count == 0 && DocumentFields.Count == 0)
            {
                await _dialog.Error(LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text01"], LocalizationService.Current["Ui.AppDialogService.OfferOcrSetupWizardAsync.Text01"]);
                return;
            }

            var engineDecision = await _entitlements.CheckOcrEngineAsync(_ocrFactory.Current.Key);
            if (!engineDecision.Allowed)
            {
                await _dialog.OfferEntitlementAsync(engineDecision);
                return;
            }

            var ocrConfigError = _ocrFactory.GetCurrentConfigError();
            if (ocrConfigError != null)
            {
                await _dialog.OfferOcrSetupWizardAsync(ocrConfigError, _ocrFactory.Current.Key);
                return;
            }

            // With no saved template selected, the run still continues; only the status text
            // changes.
            if (SelectedTemplate == null)
            {
                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text02"];
            }

            // Collects which input paths are PDF page images, so the result can report PDF page
            // and table counts.
            var pdfBatchPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] files;
            // A non-empty queue is used as it is. Otherwise the user picks files, which are
            // expanded the same way but not added to the queue.
            if (PendingFiles.Count > 0)
            {
                files = PendingFiles.ToArray();
                foreach (var path in files.Where(_pendingGeneratedPageSources.ContainsKey))
                {
                    pdfBatchPages.Add(path);
                }
            }
            else
            {
                var dialog = new OpenFileDialog { Multiselect = true, Filter = LocalizationService.Current["Ui.FileRecognitionViewModel.Import.Text01"] };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                var expanded = await PdfRasterizationService.ExpandAsync(dialog.FileNames);
                if (expanded.Failures.Count > 0)
                {
                    _dialog.ToastError(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.AddToPendingFilesAsync.Text01", ("p0", expanded.Failures.Count), ("p1", expanded.Failures[0].Reason)
                    ));
                }
                files = expanded.Files.Select(file => file.ImagePath).ToArray();
                foreach (var file in expanded.Files.Where(file => file.SourcePageNumber is not null))
                {
                    pdfBatchPages.Add(file.ImagePath);
                }
            }

            if (files.Length == 0)
            {
                return;
            }

            // The size check uses the final file count after PDF expansion.
            var batchDecision = await _entitlements.CheckBatchAsync(
                templateBatch: true, files.Length);
            if (!batchDecision.Allowed)
            {
                await _dialog.OfferEntitlementAsync(batchDecision);
                return;
            }

            // Each file is loaded and its grid detected before any OCR. The prompt lists at most
            // eight issues plus a count of the rest.
            var compatibilityIssues = await CheckTemplateCompatibilityAsync(files);
            if (compatibilityIssues.Count > 0)
            {
                var preview = string.Join("\n", compatibilityIssues.Take(8)
                    .Select(issue => "• " + Path.GetFileName(issue.FilePath) + "：" + issue.Reason));
                var more = compatibilityIssues.Count > 8
                    ? LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.BatchRecognize.Text03", ("p0", compatibilityIssues.Count - 8))
                    : string.Empty;
                var proceed = await _dialog.Choose(
                    LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.BatchRecognize.Text04", ("p0", compatibilityIssues.Count), ("p1", preview), ("p2", more)
                    ),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text05"],
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text06"], LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text07"],
                    LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"]);
                // Only the Secondary button continues the run; every other dialog result stops it
                // with a status message.
                if (proceed != ContentDialogResult.Secondary)
                {
                    Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text08"];
                    return;
                }
            }

            // The default file name stamps the current local time, and the dialog opens on the
            // desktop.
            var saveDialog = new SaveFileDialog
            {
                Title = LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text09"],
                Filter = LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text01"],
                FileName = $"OCR_Result_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            var outputPath = saveDialog.FileName;
            // LastOutputPath is set before the run, so it holds the chosen path even if the run
            // fails.
            LastOutputPath = outputPath;

            var sw = Stopwatch.StartNew();
            var timer = new Timer(100);
            timer.Elapsed += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ElapsedTime = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text01", ("p0", sw.Elapsed.TotalSeconds));
                });
            };
            timer.Start();
            // A new source is created for each run. StartBatchOcr receives its token and
            // CancelRecognize cancels it.
            _cts = new CancellationTokenSource();
            // Progress<T> posts reports to the UI context captured when it is created, so a report
            // can arrive after StartBatchOcr has returned. This flag is turned off first, so such
            // late reports cannot overwrite the final progress.
            var acceptProgress = true;

            try
            {
                IsBusy = true;
                IsIndeterminate = false;
                Progress = 0;
                ProgressText = $"0/{files.Length}";
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.BatchRecognize.Text10", ("p0", files.Length), ("p1", outputPath), ("p2", 0));

                var reporter = new Progress<OcrProgress>(p =>
                {
                    if (!acceptProgress)
                    {
                        return;
                    }

                    Progress = p.Percent;

                    Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.BatchRecognize.Text10", ("p0", p.Total), ("p1", outputPath), ("p2", p.Current));

                    ProgressText = string.IsNullOrEmpty(p.FileName)
                        ? $"{p.Current}/{p.Total}"
                        : $"{p.Current}/{p.Total}  {p.FileName}";
                });

                var batchResult = await _recognitionService.StartBatchOcr(
                    files,
                    Anchors,
                    Tables,
                    DocumentFields,
                    reporter,
                    outputPath,
                    _templateImageSize,
                    _cts.Token);
                acceptProgress = false;
                // Final progress counts succeeded plus failed over the total. For example, 7
                // succeeded and 2 failed of 10 after a cancel give 90 and "9/10". A zero total
                // gives 0 instead of a division by zero.
                Progress = batchResult.Total == 0 ? 0 : ((batchResult.Succeeded + batchResult.FailedCount) * 100.0 / batchResult.Total);
                ProgressText = $"{batchResult.Succeeded + batchResult.FailedCount}/{batchResult.Total}";
                // PDF figures come from the paths gathered earlier: how many inputs were PDF page
                // images, and how many of those the service listed as having a table.
                batchResult.PdfPageCount = pdfBatchPages.Count;
                batchResult.PdfTablePageCount = batchResult.TableDetectedFiles.Count(pdfBatchPages.Contains);

                await ShowBatchResultAsync(batchResult);
            }
            catch (Exception ex)
            {
                // Exceptions escaping the service are shown here; outcomes reported inside the
                // result go through ShowBatchResultAsync instead.
                await _dialog.Error(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.BatchRecognize.Text11", ("p0", ex.Message)), LocalizationService.Current["Ui.RecognitionService.StartBatchOcr.Text01"]);

                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.BatchRecognize.Text12"];
            }
            finally
            {
                // Cleanup for every outcome. The token source is disposed and cleared so
                // CancelRecognize sees no run, and resetting IsBusy re-enables the commands.
                acceptProgress = false;
                _cts?.Dispose();
                _cts = null;
                sw.Stop();
                timer.Stop();
                ElapsedTime = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text01", ("p0", sw.Elapsed.TotalSeconds));
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs before the batch. Each file is loaded, corrected and gridded, and
        /// GetTemplateMismatchReason decides whether it fits. A file that throws is recorded as an
        /// issue with the exception message instead of stopping the check. It sets IsBusy and
        /// progress itself and resets them in finally, so the caller sets them again afterwards.
        /// </summary>
        private async Task<List<TemplateCompatibilityIssue>> CheckTemplateCompatibilityAsync(
            IReadOnlyList<string> files)
        {
            var issues = new List<TemplateCompatibilityIssue>();
            // Configured cells are anchors and headers only; document fields take no part in the
            // geometry check.
            var configuredCells = Anchors.Concat(Tables).ToList();
            var templateGridCells = CurrentGrid?.Cells.ToList() ?? new List<TableCell>();

            try
            {
                IsBusy = true;
                IsIndeterminate = false;
                for (var index = 0; index < files.Count; index++)
                {
                    var filePath = files[index];
                    Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CheckTemplateCompatibilityAsync.Text01", ("p0", index + 1), ("p1", files.Count), ("p2", Path.GetFileName(filePath)));
                    // Progress is set as each file starts, so for 4 files it steps through 25, 50,
                    // 75 and 100.
                    Progress = files.Count == 0 ? 0 : ((index + 1) * 100.0 / files.Count);
                    ProgressText = $"{index + 1}/{files.Count}";

                    try
                    {
                        using var image = await _imageService.LoadAndCorrectAsync(filePath);
                        var grid = await _imageService.GetComplexTableGridAsync(image);
                        var reason = GetTemplateMismatchReason(image, grid, configuredCells, templateGridCells,
                            _templateImageSize);
                        if (reason != null)
                        {
                            issues.Add(new TemplateCompatibilityIssue(filePath, reason));
                        }
                    }
                    catch (Exception ex)
                    {
                        issues.Add(new TemplateCompatibilityIssue(filePath, LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CheckTemplateCompatibilityAsync.Text02", ("p0", ex.Message))));
                    }
                }
            }
            finally
            {
                IsBusy = false;
                Progress = 0;
                ProgressText = string.Empty;
            }

            Status = issues.Count == 0
                ? LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CheckTemplateCompatibilityAsync.Text03", ("p0", files.Count))
                : LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.CheckTemplateCompatibilityAsync.Text04", ("p0", issues.Count));
            return issues;
        }

        /// <summary>
        /// Returns null when the image fits, otherwise a localized reason. Template boxes are
        /// scaled by image size over template size on each axis; a 2000 × 1000 template and a 1000
        /// × 500 image give 0.5 on both, and an unknown template size leaves a scale of 1. At least
        /// 65 % of configured cells must find a matching box at the same row and column. The whole
        /// grids are then compared by bounds overlap and by row, column and cell counts.
        /// </summary>
        private static string GetTemplateMismatchReason(
            Mat image,
            ComplexTableGrid grid,
            IReadOnlyList<TableCell> configuredCells,
            IReadOnlyList<TableCell> templateGridCells,
            Size templateImageSize)
        {
            if (image.Empty() || grid == null || grid.Cells.Count < 2)
            {
                return LocalizationService.Current["Ui.TemplateRecognitionViewModel.GetTemplateMismatchReason.Text01"];
            }

            var scaleX = templateImageSize.Width > 0 ? (double)image.Width / templateImageSize.Width : 1.0;
            var scaleY = templateImageSize.Height > 0 ? (double)image.Height / templateImageSize.Height : 1.0;
            if (configuredCells.Count > 0)
            {
                var geometryMatches = 0;
                foreach (var templateCell in configuredCells)
                {
                    var expected = ScaleRect(templateCell.BoundingBox, scaleX, scaleY);
                    var nearbyCells = grid.Cells.Where(cell =>
                        cell.RowIndex == templateCell.RowIndex &&
                        cell.ColumnIndex == templateCell.ColumnIndex);
                    if (nearbyCells.Any(cell => IsGeometryMatch(expected, cell.BoundingBox)))
                    {
                        geometryMatches++;
                    }
                }

                // For example, 3 of 5 configured cells matching is 0.6 and fails, while 4 of 5 is
                // 0.8 and passes.
                if (geometryMatches / (double)configuredCells.Count < 0.65)
                {
                    return LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.GetTemplateMismatchReason.Text02", ("p0", geometryMatches), ("p1", configuredCells.Count)
                    );
                }
            }

            if (templateGridCells.Count >= 2)
            {
                // Both bounds calls get at least two cells here: templateGridCells by the
                // enclosing test and grid.Cells by the early return. Min and Max therefore never
                // see an empty list.
                var expectedBounds = ScaleRect(GetBounds(templateGridCells), scaleX, scaleY);
                var actualBounds = GetBounds(grid.Cells);
                var overlap = GetIntersectionOverUnion(expectedBounds, actualBounds);
                var expectedRows = templateGridCells.Select(cell => cell.RowIndex).Distinct().Count();
                var actualRows = grid.Cells.Select(cell => cell.RowIndex).Distinct().Count();
                var expectedColumns = templateGridCells.Select(cell => cell.ColumnIndex).Distinct().Count();
                var actualColumns = grid.Cells.Select(cell => cell.ColumnIndex).Distinct().Count();
                var structureIssues = 0;

                // Allowed ratios of actual to expected are 0.55–1.8 for rows, 0.65–1.55 for
                // columns and 0.45–2.0 for cells, with the bounds inclusive. For 10 template rows,
                // 5 detected rows (0.5) is an issue while 18 (1.8) is not.
                if (!IsComparableCount(actualRows, expectedRows, 0.55, 1.8))
                {
                    structureIssues++;
                }

                if (!IsComparableCount(actualColumns, expectedColumns, 0.65, 1.55))
                {
                    structureIssues++;
                }

                if (!IsComparableCount(grid.Cells.Count, templateGridCells.Count, 0.45, 2.0))
                {
                    structureIssues++;
                }

                // Poor overlap alone is tolerated, as is a single count out of range. A mismatch
                // needs overlap below 0.42 together with one count issue, or two count issues
                // regardless of overlap.
                if (overlap < 0.42 && structureIssues >= 1)
                {
                    return LocalizationService.Current["Ui.TemplateRecognitionViewModel.GetTemplateMismatchReason.Text03"];
                }

                if (structureIssues >= 2)
                {
                    return LocalizationService.Current["Ui.TemplateRecognitionViewModel.GetTemplateMismatchReason.Text04"];
                }
            }

            return null;
        }

        /// <summary>
        /// An expected count of zero or less accepts any actual count.
        /// </summary>
        private static bool IsComparableCount(int actual, int expected, double minimumRatio, double maximumRatio)
        {
            if (expected <= 0)
            {
                return true;
            }

            var ratio = actual / (double)expected;
            return ratio >= minimumRatio && ratio <= maximumRatio;
        }

        /// <summary>
        /// A box matches in one of two ways: intersection over union of at least 0.2, or else
        /// centres within 45 % of the expected width and height with the smaller area at least 35 %
        /// of the larger. For example, (0,0,100,100) and (44,44,100,100) overlap 56 × 56 = 3136
        /// over a union of 16864, about 0.186. The centres still differ by only 0.44 on each axis
        /// and the areas are equal, so the boxes match.
        /// </summary>
        private static bool IsGeometryMatch(Rect expected, Rect actual)
        {
            if (GetIntersectionOverUnion(expected, actual) >= 0.2)
            {
                return true;
            }

            var expectedCenterX = expected.X + expected.Width / 2.0;
            var expectedCenterY = expected.Y + expected.Height / 2.0;
            var actualCenterX = actual.X + actual.Width / 2.0;
            var actualCenterY = actual.Y + actual.Height / 2.0;
            var centerXDelta = Math.Abs(expectedCenterX - actualCenterX) / Math.Max(expected.Width, 1);
            var centerYDelta = Math.Abs(expectedCenterY - actualCenterY) / Math.Max(expected.Height, 1);
            // Areas are computed as long so that large boxes do not overflow int.
            var expectedArea = (long)expected.Width * expected.Height;
            var actualArea = (long)actual.Width * actual.Height;
            var areaRatio = Math.Min(expectedArea, actualArea) / (double)Math.Max(expectedArea, actualArea);
            return centerXDelta <= 0.45 && centerYDelta <= 0.45 && areaRatio >= 0.35;
        }

        /// <summary>
        /// Positions and sizes are rounded with the default to-even rule, and sizes are kept at
        /// least 1. With scale 0.5, (100, 40, 3, 1) becomes (50, 20, 2, 1): 1.5 rounds to 2, and
        /// 0.5 rounds to 0 and is then raised to 1.
        /// </summary>
        private static Rect ScaleRect(Rect source, double scaleX, double scaleY)
        {
            return new Rect(
                (int)Math.Round(source.X * scaleX),
                (int)Math.Round(source.Y * scaleY),
                Math.Max(1, (int)Math.Round(source.Width * scaleX)),
                Math.Max(1, (int)Math.Round(source.Height * scaleY)));
        }

        /// <summary>
        /// Returns the smallest rectangle enclosing all boxes, with width and height at least 1.
        /// Min and Max throw on an empty sequence, so callers pass non-empty cells.
        /// </summary>
        private static Rect GetBounds(IEnumerable<TableCell> cells)
        {
            var boxes = cells.Select(cell => cell.BoundingBox).ToList();
            var left = boxes.Min(box => box.X);
            var top = boxes.Min(box => box.Y);
            var right = boxes.Max(box => box.Right);
            var bottom = boxes.Max(box => box.Bottom);
            return new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        }

        /// <summary>
        /// For example, (0,0,100,50) and (30,0,100,50) intersect in 70 × 50 = 3500 with a union of
        /// 5000 + 5000 − 3500 = 6500, a ratio of about 0.54. Disjoint boxes give 0 because negative
        /// spans are clamped, and a non-positive union returns 0 instead of dividing.
        /// </summary>
        private static double GetIntersectionOverUnion(Rect first, Rect second)
        {
            var left = Math.Max(first.X, second.X);
            var top = Math.Max(first.Y, second.Y);
            var right = Math.Min(first.Right, second.Right);
            var bottom = Math.Min(first.Bottom, second.Bottom);
            var intersection = (long)Math.Max(0, right - left) * Math.Max(0, bottom - top);
            var union = (long)first.Width * first.Height + (long)second.Width * second.Height - intersection;
            return union <= 0 ? 0 : intersection / (double)union;
        }

        /// <summary>
        /// Reads the field into a local for the null and already-canceled checks, so a second click
        /// after cancellation only does nothing. The request is signalled through the token passed
        /// to StartBatchOcr.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsBusy))]
        private void CancelRecognize()
        {
            var cts = _cts;
            if (cts != null && !cts.IsCancellationRequested)
            {
                _cts.Cancel();
                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.CancelRecognize.Text01"];
            }
        }

        /// <summary>
        /// Steps run in order. An accuracy report window, if any, is shown modally first, and a
        /// failed save stops with an error. The status line is assembled next; a fatal abort then
        /// replaces it and stops. Per-file failures get their own dialog, and zero successes end
        /// with an info dialog. Otherwise a summary offers to open the output file or its folder.
        /// </summary>
        private async Task ShowBatchResultAsync(BatchOcrResult result)
        {
            if (result.AccuracyReports.Count > 0)
            {
                var accuracyWindow = new AccuracyResultsWindow(result.AccuracyReports)
                {
                    Owner = Application.Current?.MainWindow
                };
                accuracyWindow.ShowDialog();
            }

            if (!result.SaveSucceeded)
            {
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text01", ("p0", result.SaveError));
                await _dialog.Error(
                    LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text02", ("p0", result.SaveError), ("p1", Environment.NewLine), ("p2", Environment.NewLine))
                    + LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text03", ("p0", Environment.NewLine))
                    + LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text04", ("p0", result.OutputPath)),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text05"]);

                return;
            }

            Status = result.Canceled
                ? LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text06", ("p0", result.Succeeded), ("p1", result.Total))
                : LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text07", ("p0", result.Succeeded), ("p1", result.Total));

            if (result.HasFailure)
            {
                Status += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text08", ("p0", result.FailedCount));
            }

            if (result.EmptyCellCount > 0)
            {
                Status += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text09", ("p0", result.EmptyCellCount));
            }

            if (result.PdfPageCount > 0)
            {
                Status += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text10", ("p0", result.PdfTablePageCount), ("p1", result.PdfPageCount));
            }

            Status += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text11", ("p0", result.OutputPath));

            // A fatal abort replaces the status built above rather than appending to it.
            if (result.AbortedByFatalError)
            {
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text12", ("p0", result.Succeeded), ("p1", result.Total));
                await _dialog.Error(result.FatalErrorMessage + Environment.NewLine + Environment.NewLine +
                                   LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text13") +
                                   LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text14", ("p0", result.Succeeded), ("p1", result.FailedCount), ("p2", Environment.NewLine))
                                   + LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text15"),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text16"]);

                return;
            }

            if (result.HasFailure)
            {
                await _dialog.Error(
                    LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text17", ("p0", result.FailedCount), ("p1", Environment.NewLine), ("p2", result.FailureSummary)),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text18"]);
            }

            // When nothing succeeded there is no output to open, so the method ends after the info
            // dialog. That dialog includes a PDF page summary when PDF pages were in the batch.
            if (result.Succeeded == 0)
            {
                var pdfSummary = result.PdfPageCount > 0
                    ? LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text19", ("p0", result.PdfPageCount), ("p1", result.PdfTablePageCount))
                    : string.Empty;
                await _dialog.Info(
                    LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text20", ("p0", pdfSummary)),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text21"]);
                return;
            }

            var summary = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text22", ("p0", result.Succeeded));
            if (result.FailedCount > 0)
            {
                summary += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text23", ("p0", result.FailedCount));
            }
            if (result.EmptyCellCount > 0)
            {
                summary += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text24", ("p0", result.EmptyCellCount));
            }
            if (result.Canceled)
            {
                summary += LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text25"];
            }
            if (result.PdfPageCount > 0)
            {
                summary += LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text26", ("p0", result.PdfPageCount), ("p1", result.PdfTablePageCount));
            }

            var choice = await _dialog.Choose(
                LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text27", ("p0", summary), ("p1", result.OutputPath)),
                LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text28"],
                LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text29"],
                LocalizationService.Current["Ui.TemplateRecognitionViewModel.ShowBatchResultAsync.Text30"]);

            // Primary opens the output file and Secondary its folder; any other result opens
            // nothing.
            if (choice == ContentDialogResult.Primary)
            {
                RecognitionService.OpenResult(result.OutputPath);
            }
            else if (choice == ContentDialogResult.Secondary)
            {
                RecognitionService.OpenResult(result.OutputPath, openFolder: true);
            }
        }

        /// <summary>
        /// Rebuilds SavedTemplates with new item objects from the store, so callers that want to
        /// keep a selection look it up again by Id afterwards.
        /// </summary>
        private void ReloadTemplates()
        {
            SavedTemplates.Clear();
            foreach (var template in _templateStore.LoadAll())
            {
                SavedTemplates.Add(TemplateLibraryItem.From(template, _templateStore.GetThumbnailPath(template)));
            }
        }

        /// <summary>
        /// Entitlement is checked against the number of templates already saved before a name is
        /// asked for. Only a null prompt result cancels. The snapshot gets a new Id, is saved with
        /// the current thumbnail, and becomes both the applied and the selected template, so
        /// UpdateTemplate targets it next.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRecognize))]
        private async Task SaveTemplateAsync()
        {
            var decision = await _entitlements.CheckTemplateSaveAsync(SavedTemplates.Count);
            if (!decision.Allowed)
            {
                await _dialog.OfferEntitlementAsync(decision);
                return;
            }

            var defaultName = string.IsNullOrWhiteSpace(_templateImagePath)
                ? LocalizationService.Current["Ui.TemplateRecognitionViewModel.SaveTemplateAsync.Text01"]
                : Path.GetFileNameWithoutExtension(_templateImagePath);

            var name = await _dialog.PromptAsync(LocalizationService.Current["Ui.TemplateRecognitionViewModel.SaveTemplateAsync.Text02"], LocalizationService.Current["Ui.TemplateRecognitionViewModel.SaveTemplateAsync.Text03"], defaultName);
            if (name == null)
            {
                return;
            }

            var template = CreateTemplateSnapshot(name);
            _templateStore.Save(template, _templateThumb);
            ReloadTemplates();
            SelectedTemplate = SavedTemplates.FirstOrDefault(t => t.Id == template.Id);
            AppliedTemplateId = template.Id;

            Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.SaveTemplateAsync.Text04", ("p0", name), ("p1", template.DocumentFields.Count), ("p2", template.Anchors.Count), ("p3", template.Headers.Count)
                );
            _dialog.ToastSuccess(LocalizationService.Current["Ui.TemplateRecognitionViewModel.SaveTemplateAsync.Text05"]);
        }

        /// <summary>
        /// Keeps the existing template's name, Id, version, creation time and thumbnail file.
        /// Everything else is replaced with the current image path, size and selections. If the
        /// applied id is no longer in the list, it is cleared and the user is told instead.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUpdateTemplate))]
        private void UpdateTemplate()
        {
            var existing = SavedTemplates
                .FirstOrDefault(item => item.Id == AppliedTemplateId)?.Template;

            if (existing == null)
            {
                AppliedTemplateId = null;
                Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.UpdateTemplate.Text01"];
                _dialog.ToastError(LocalizationService.Current["Ui.TemplateRecognitionViewModel.UpdateTemplate.Text02"]);
                return;
            }

            var updated = CreateTemplateSnapshot(existing.Name, existing);
            _templateStore.Save(updated, _templateThumb);
            ReloadTemplates();
            SelectedTemplate = SavedTemplates.FirstOrDefault(item => item.Id == updated.Id);
            AppliedTemplateId = updated.Id;

            Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.UpdateTemplate.Text03", ("p0", updated.Name), ("p1", updated.DocumentFields.Count), ("p2", updated.Anchors.Count), ("p3", updated.Headers.Count)
                );
            _dialog.ToastSuccess(LocalizationService.Current["Ui.TemplateRecognitionViewModel.UpdateTemplate.Text04"]);
        }

        /// <summary>
        /// Rebuilds the selection from a saved template. Definitions first become detached cells,
        /// so the selection exists even when the template image is gone. If the image is found, it
        /// is loaded and gridded again. Each detached cell is then swapped for the live grid cell
        /// at the same row and column, and document fields are re-read from the fresh OCR words.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasSelectedTemplate))]
        private async Task ApplyTemplateAsync()
        {
            var template = SelectedTemplate.Template;
            AppliedTemplateId = template.Id;

            Anchors.Clear();
            Tables.Clear();
            DocumentFields.Clear();
            SelectedCell = null;
            SelectedDocumentField = null;
            // The grid and image are cleared before the image path is checked. With a missing
            // image, the view therefore shows no grid and the grid-dependent commands stay
            // disabled.
            CurrentGrid = null;
            CurrentImage = null;

            foreach (var d in template.Anchors)
            {
                Anchors.Add(FromDefinition(d));
            }

            foreach (var d in template.Headers)
            {
                Tables.Add(FromDefinition(d));
            }

            // A null DocumentFields list is treated as empty.
            foreach (var field in template.DocumentFields ?? new List<DocumentField>())
            {
                DocumentFields.Add(CloneDocumentField(field));
            }

            _templateImagePath = template.TemplateImagePath;
            // The size stored in the template serves when the image is missing; when the image
            // loads, its measured size replaces it.
            _templateImageSize = new Size(template.ImageWidth, template.ImageHeight);
            // The thumbnail is disposed and cleared; with a missing image, a later save passes a
            // null thumbnail to the store.
            _templateThumb?.Dispose();
            _templateThumb = null;

            if (string.IsNullOrWhiteSpace(template.TemplateImagePath) || !File.Exists(template.TemplateImagePath))
            {
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text01", ("p0", template.Name)
                );
                return;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                IsBusy = true;
                IsIndeterminate = true;
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text02", ("p0", template.Name)
                );

                var src = await _imageService.LoadAndCorrectAsync(template.TemplateImagePath);
                _templateImageSize = new Size(src.Width, src.Height);
                CurrentImage = src.MatToBitmapImage();
                _templateThumb = src.Width > 400 ? src.Resize(new OpenCvSharp.Size(400, src.Height * 400 / src.Width)) : src.Clone();
                CurrentGrid = await _imageService.GetComplexTableGridAsync(src);
                _templateOcrWords = await CurrentGrid.FillCellsTextByFullOcr(src, _ocrFactory.Current);

                // Rebinding relies on the collections still holding cells in the same order as the
                // definitions they were built from.
                RebindSelection(template.Anchors, Anchors);
                RebindSelection(template.Headers, Tables);
                // Assigning by index raises a Replace change on DocumentFields, so
                // NotifySelectionCommands runs once per field.
                for (var index = 0; index < DocumentFields.Count; index++)
                {
                    DocumentFields[index] = DocumentFieldExtractor.Extract(DocumentFields[index], _templateOcrWords);
                }
                RefreshSuspiciousCells();

                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text03", ("p0", template.Name), ("p1", template.DocumentFields?.Count ?? 0), ("p2", template.Anchors.Count), ("p3", template.Headers.Count)
                    );
            }
            catch (Exception ex)
            {
                Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text04", ("p0", ex.Message));

                await _dialog.Error(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text05", ("p0", ex.Message)), LocalizationService.Current["Ui.TemplateRecognitionViewModel.ApplyTemplateAsync.Text06"]);
            }
            finally
            {
                sw.Stop();
                ElapsedTime = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.LoadTemplateImageAsync.Text01", ("p0", sw.Elapsed.TotalSeconds));
                IsBusy = false;
            }
        }

        /// <summary>
        /// Confirms by name and deletes by Id. If it was the applied template, AppliedTemplateId is
        /// cleared so UpdateTemplate is disabled; the current selections stay loaded.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasSelectedTemplate))]
        private async Task DeleteTemplateAsync()
        {
            var item = SelectedTemplate;

            if (!await _dialog.Confirm(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.DeleteTemplateAsync.Text01", ("p0", item.Name)),
                    LocalizationService.Current["Ui.TemplateRecognitionViewModel.DeleteTemplateAsync.Text02"]))
            {
                return;
            }

            _templateStore.Delete(item.Id);
            if (AppliedTemplateId == item.Id)
            {
                AppliedTemplateId = null;
            }
            ReloadTemplates();
            Status = LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.DeleteTemplateAsync.Text03", ("p0", item.Name));
        }

        /// <summary>
        /// Pairs target[i] with definitions[i] by position. A missing definition, or no grid cell
        /// at that row and column, leaves the existing cell in place. A found cell takes the
        /// definition's name as its ExportName and replaces the detached one, which raises a
        /// Replace change.
        /// </summary>
        private void RebindSelection(List<TemplateCellDefinition> definitions, ObservableCollection<TableCell> target)
        {
            for (var i = 0; i < target.Count; i++)
            {
                var def = definitions.ElementAtOrDefault(i);
                if (def == null)
                {
                    continue;
                }

                var match = CurrentGrid?.Cells.FirstOrDefault(c => c.RowIndex == def.Row && c.ColumnIndex == def.Col);
                if (match != null && !ReferenceEquals(match, target[i]))
                {
                    match.ExportName = def.Name ?? string.Empty;
                    target[i] = match;
                }
            }
        }

        /// <summary>
        /// Stores the grid position, the box in template-image pixels, the text and the export
        /// name, with null strings saved as empty.
        /// </summary>
        private static TemplateCellDefinition ToDefinition(TableCell c)
        {
            return new TemplateCellDefinition
            {
                Row = c.RowIndex, Col = c.ColumnIndex,
                X = c.BoundingBox.X, Y = c.BoundingBox.Y, W = c.BoundingBox.Width, H = c.BoundingBox.Height,
                Text = c.Text ?? string.Empty, Name = c.ExportName ?? string.Empty
            };
        }

        /// <summary>
        /// Copies a field through CloneAt at its own bounding box; used both when saving a snapshot
        /// and when applying a template.
        /// </summary>
        private static DocumentField CloneDocumentField(DocumentField field)
        {
            return field.CloneAt(field.BoundingBox);
        }

        /// <summary>
        /// A new template gets a fresh Guid without hyphens, version 3 and the current local time;
        /// with existing, these values and the thumbnail file name carry over. The image path, size
        /// and the three selections always come from the current state, in collection order.
        /// </summary>
        private RecognitionTemplate CreateTemplateSnapshot(string name, RecognitionTemplate existing = null)
        {
            return new RecognitionTemplate
            {
                Version = existing?.Version ?? 3,
                Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
                Name = name,
                CreatedAt = existing?.CreatedAt ?? DateTime.Now,
                ThumbnailFile = existing?.ThumbnailFile,
                TemplateImagePath = _templateImagePath,
                ImageWidth = _templateImageSize.Width,
                ImageHeight = _templateImageSize.Height,
                Anchors = Anchors.Select(ToDefinition).ToList(),
                Headers = Tables.Select(ToDefinition).ToList(),
                DocumentFields = DocumentFields.Select(CloneDocumentField).ToList()
            };
        }

        /// <summary>
        /// Rebuilds a cell with only its position, box, text and name set; ApplyTemplateAsync may
        /// later swap it for a detected cell.
        /// </summary>
        private static TableCell FromDefinition(TemplateCellDefinition d)
        {
            return new TableCell
            {
                RowIndex = d.Row, ColumnIndex = d.Col, BoundingBox = new OpenCvSharp.Rect(d.X, d.Y, d.W, d.H),
                Text = d.Text ?? string.Empty, ExportName = d.Name ?? string.Empty
            };
        }

        private sealed record TemplateCompatibilityIssue(string FilePath, string Reason);

        /// <summary>
        /// Picks the first grid cell, in the grid's cell order, whose box contains the rounded
        /// point, or clears the selection when none does. Without a grid the selection is left
        /// unchanged.
        /// </summary>
        [Obsolete]
        public void SelectCellByPoint(Point realPoint)
        {
            if (CurrentGrid == null)
            {
                return;
            }

            var x = (int)Math.Round(realPoint.X);
            var y = (int)Math.Round(realPoint.Y);

            SelectedCell = CurrentGrid.Cells.FirstOrDefault(c => c.BoundingBox.Contains(x, y));
        }
    }
}
