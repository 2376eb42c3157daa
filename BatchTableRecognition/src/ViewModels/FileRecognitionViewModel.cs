using System.Collections.ObjectModel;
using System.ComponentModel;
using BatchTableRecognition.Controls;
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OpenCvSharp;
using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;

namespace BatchTableRecognition.ViewModels;

/// <summary>
/// What an import added and what it refused; the command shows it, so the import itself needs no
/// dialog.
/// </summary>
internal sealed record FileImportOutcome(
    int Added,
    int PdfPages,
    IReadOnlyList<string> Unsupported,
    IReadOnlyList<PdfImportFailure> Failures,
    EntitlementDecision? Refusal);

/// <summary>
/// The whole-table page: a task queue of images and PDF pages, recognised with the selected engine
/// into restored tables that can be reviewed, copied and exported. Dialogs, the clipboard and
/// previews are used only by the commands, so the import, recognition and export steps run
/// without them.
/// </summary>
public partial class FileRecognitionViewModel : ObservableObject
{
    /// <summary>The same list the page accepts on drop.</summary>
    private static readonly string[] SupportedExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".pdf"];

    private readonly IOcrEngineFactory _ocrFactory;
    private readonly EntitlementPolicyService _entitlements;
    private readonly IAccuracyEngineAccess _accuracyAccess;
    private readonly IImageService _imageService = new ImageService(null);
    private readonly PauseTokenSource _pause = new();
    private CancellationTokenSource? _cts;
    private AppDialogService? _dialog;

    public ObservableCollection<FileOcrItem> Files { get; } = new();

    [ObservableProperty] private string status = LocalizationService.Current["Ui.FileRecognitionViewModel.status.Text01"];
    [ObservableProperty] private double progress;
    [ObservableProperty] private string progressText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveOperation))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand), nameof(RecognizeSelectedCommand), nameof(TogglePauseCommand),
        nameof(CancelCommand), nameof(ImportCommand), nameof(ImportFolderCommand), nameof(ExportResultsCommand),
        nameof(RemoveSelectedCommand), nameof(ClearFilesCommand), nameof(RotateLeftCommand), nameof(RotateRightCommand),
        nameof(AuditDuplicatesCommand))]
    private bool isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveOperation))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand), nameof(RecognizeSelectedCommand), nameof(ImportCommand),
        nameof(ImportFolderCommand), nameof(ExportResultsCommand), nameof(ClearFilesCommand))]
    private bool isImporting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveOperation))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand), nameof(RecognizeSelectedCommand), nameof(ExportResultsCommand),
        nameof(ClearFilesCommand))]
    private bool isExporting;

    [ObservableProperty] private bool isPaused;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RecognizeSelectedCommand), nameof(RemoveSelectedCommand), nameof(RotateLeftCommand),
        nameof(RotateRightCommand), nameof(ClearDuplicateFlagCommand), nameof(CopyResultsCommand))]
    private FileOcrItem? selectedFile;

    /// <summary>The cells of the selected file's current grid.</summary>
    [ObservableProperty] private ObservableCollection<TableCell> cells = new();

    [ObservableProperty] private int resultRowCount;
    [ObservableProperty] private int resultColumnCount;

    /// <summary>
    /// Set last when the selection changes, because the page rebuilds its table from Cells and the
    /// counts when this changes.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<RestoredTableRow> restoredRows = Array.Empty<RestoredTableRow>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MarkReviewedCommand))]
    private TableCell? selectedCell;

    /// <summary>Read by the main window before it closes.</summary>
    public bool HasActiveOperation => IsRunning || IsImporting || IsExporting;

    public FileRecognitionViewModel(
        IOcrEngineFactory ocrFactory,
        EntitlementPolicyService entitlements,
        IAccuracyEngineAccess accuracyAccess)
    {
        _ocrFactory = ocrFactory;
        _entitlements = entitlements;
        _accuracyAccess = accuracyAccess;
        // Recognize, export, clear and audit all depend on Files.Count or on the files' contents,
        // which their flags do not report.
        Files.CollectionChanged += (_, _) =>
        {
            RecognizeCommand.NotifyCanExecuteChanged();
            ExportResultsCommand.NotifyCanExecuteChanged();
            ClearFilesCommand.NotifyCanExecuteChanged();
            AuditDuplicatesCommand.NotifyCanExecuteChanged();
        };
    }

    /// <summary>Built on first use: it needs the running application's dialog host.</summary>
    private AppDialogService Dialog => _dialog ??= new AppDialogService();

    private bool CanEditQueue => !IsRunning && !IsImporting;
    private bool CanRecognize => !IsRunning && !IsImporting && !IsExporting && Files.Count > 0;
    private bool CanRecognizeSelected => !IsRunning && !IsImporting && !IsExporting && SelectedFile != null;
    private bool CanExport => !IsRunning && !IsImporting && !IsExporting && Files.Any(BatchExcelExportService.HasResults);
    private bool HasSelectedEditableFile => !IsRunning && SelectedFile != null;
    private bool HasSelectedFile => SelectedFile != null;
    private bool HasSelectedCell => SelectedCell != null;

    [RelayCommand(CanExecute = nameof(CanEditQueue))]
    private async Task Import()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = LocalizationService.Current["Ui.FileRecognitionViewModel.Import.Text01"]
        };
        if (dialog.ShowDialog() == true)
            await ImportFilesAsync(dialog.FileNames);
    }

    [RelayCommand(CanExecute = nameof(CanEditQueue))]
    private async Task ImportFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Current["Ui.FileRecognitionViewModel.ImportFolder.Text01"],
            Multiselect = false
        };
        // A folder that no longer exists once the dialog closes is treated like a cancel.
        if (dialog.ShowDialog() != true || !Directory.Exists(dialog.FolderName))
            return;

        // Only the folder's top level is read. Sorting by name case-insensitively sets the queue
        // order.
        var files = Directory.GetFiles(dialog.FolderName)
            .Where(IsSupported)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0)
        {
            Dialog.ToastWarning(LocalizationService.Current["Ui.FileRecognitionViewModel.ImportFolder.Text02"]);
            return;
        }

        await ImportFilesAsync(files);
    }

    /// <summary>
    /// Adds the files to the queue and tells the user what was refused; used by the drop target
    /// and both import commands.
    /// </summary>
    public async Task ImportFilesAsync(IEnumerable<string> paths)
    {
        FileImportOutcome outcome;
        try
        {
            outcome = await AddFilesAsync(paths);
        }
        catch (Exception ex)
        {
            // An import failure is shown here rather than thrown, because the drop target calls
            // this too.
            Status = LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text05", ("p0", ex.Message));
            Dialog.ToastError(Status);
            return;
        }

        if (outcome.Unsupported.Count > 0)
            Dialog.ToastWarning(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text01", ("p0", string.Join(", ", outcome.Unsupported))));
        // Only the first failure's reason is shown, together with the failure count.
        if (outcome.Failures.Count > 0)
            Dialog.ToastError(LocalizationService.Current.Format("Ui.TemplateRecognitionViewModel.AddToPendingFilesAsync.Text01", ("p0", outcome.Failures.Count), ("p1", outcome.Failures[0].Reason)));
        if (outcome.PdfPages > 0)
            Dialog.ToastSuccess(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text06", ("p0", outcome.PdfPages)));
        if (outcome.Refusal is { } refusal)
            await Dialog.OfferEntitlementAsync(refusal);
    }

    /// <summary>
    /// Queues the supported files, PDFs as one item per page, up to the account's regular-batch
    /// limit. Paths already queued, and PDFs whose pages are, are skipped. Files over the limit are
    /// not queued; the refusal for the full count is returned and shown in Status.
    /// </summary>
    internal async Task<FileImportOutcome> AddFilesAsync(IEnumerable<string> paths)
    {
        var unsupported = new List<string>();
        var accepted = new List<string>();
        // Paths are made absolute and de-duplicated case-insensitively before anything else. A
        // path GetFullPath rejects throws here, and ImportFilesAsync reports it.
        foreach (var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsSupported(path))
                unsupported.Add(Path.GetFileName(path));
            else if (!Files.Any(file => string.Equals(file.FilePath, path, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(file.SourceFilePath, path, StringComparison.OrdinalIgnoreCase)))
                accepted.Add(path);
        }

        // Cleared in the finally, so a failing PDF expansion still re-enables the queue commands.
        IsImporting = true;
        try
        {
            Status = LocalizationService.Current["Ui.FileRecognitionViewModel.AddFilesAsync.Text01"];
            var context = await _entitlements.GetCurrentAsync();
            var limit = context.Limits.RegularBatchImages;
            var expanded = await PdfRasterizationService.ExpandAsync(
                accepted, new Progress<PdfRasterizationProgress>(report => Status = report.Message));

            int added = 0, pdfPages = 0, limited = 0;
            foreach (var input in expanded.Files)
            {
                // Checked again after expansion: a rasterised page may map to an image path that
                // is already queued, even when its source path was new.
                if (Files.Any(file => string.Equals(file.FilePath, input.ImagePath, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A null or negative limit means no cap.
                if (limit is >= 0 && Files.Count >= limit.Value)
                {
                    limited++;
                    continue;
                }

                var item = new FileOcrItem
                {
                    FileName = input.DisplayName,
                    FilePath = input.ImagePath,
                    SourceFilePath = input.SourcePath,
                    SourcePageNumber = input.SourcePageNumber
                };
                LoadPreview(item);
                Files.Add(item);
                added++;
                if (input.SourcePageNumber is not null)
                    pdfPages++;
            }

            // Asked with the count the user tried to reach, 20 + 3 = 23 in that example, so the
            // refusal names the real request. Nothing is asked when no file hit the cap.
            var refusal = limited > 0 ? await _entitlements.CheckBatchAsync(false, Files.Count + limited) : null;
            // Status priority: a limit refusal, then the list of unsupported files, then the added
            // and total counts.
            Status = refusal is { Allowed: false }
                ? refusal.Message ?? string.Empty
                : unsupported.Count > 0
                    ? LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text01", ("p0", string.Join(", ", unsupported)))
                    : LocalizationService.Current.Format("Ui.FileRecognitionViewModel.AddFilesAsync.Text02", ("p0", added), ("p1", Files.Count));
            // An existing selection is kept. Only an empty selection moves to the first file.
            if (SelectedFile == null && Files.Count > 0)
                SelectedFile = Files[0];
            // A refusal is handed back only when it actually refuses, so the caller offers an
            // entitlement dialog only then.
            return new FileImportOutcome(added, pdfPages, unsupported, expanded.Failures, refusal is { Allowed: false } ? refusal : null);
        }
        finally
        {
            IsImporting = false;
        }
    }

    private static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The thumbnail (EXIF-oriented) and its rotated preview. An image WPF cannot decode keeps no
    /// preview and is still queued; recognition reports its own error.
    /// </summary>
    private static void LoadPreview(FileOcrItem item)
    {
        try
        {
            ShowPreview(item, reload: true);
        }
        catch (Exception)
        {
            // No preview for this file.
        }
    }

    private static void ShowPreview(FileOcrItem item, bool reload)
    {
        if (reload || item.Thumbnail == null)
            item.Thumbnail = BitmapHelper.LoadThumbnail(item.FilePath);
        item.Image = BitmapHelper.RotateQuarterTurn(item.Thumbnail, item.ManualRotationQuarterTurns);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEditableFile))]
    private void RemoveSelected()
    {
        if (SelectedFile is { } file)
        {
            Files.Remove(file);
            SelectedFile = Files.FirstOrDefault();
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearFiles))]
    private void ClearFiles()
    {
        Files.Clear();
        SelectedFile = null;
        Progress = 0;
        ProgressText = string.Empty;
    }

    private bool CanClearFiles => !IsRunning && !IsImporting && !IsExporting && Files.Count > 0;

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private void ClearDuplicateFlag() => SelectedFile?.ClearDuplicateFlag();

    [RelayCommand(CanExecute = nameof(HasSelectedEditableFile))]
    private void RotateLeft() => Rotate(-1);

    [RelayCommand(CanExecute = nameof(HasSelectedEditableFile))]
    private void RotateRight() => Rotate(1);

    /// <summary>
    /// Turns the selected file by quarter turns clockwise; its result no longer matches the image,
    /// so it waits to be recognised again.
    /// </summary>
    private void Rotate(int quarterTurns)
    {
        if (SelectedFile is not { } file)
            return;
        // C# remainder keeps the sign of the dividend, so the extra "+ 4" and second "% 4" fold
        // negative values back into 0..3. Turning left from 0 gives (−1 % 4 + 4) % 4 = 3; turning
        // right from 3 gives (4 % 4 + 4) % 4 = 0. LoadImageAsync relies on this range.
        file.ManualRotationQuarterTurns = ((file.ManualRotationQuarterTurns + quarterTurns) % 4 + 4) % 4;
        // A file whose thumbnail could not be decoded stays without a preview when rotated.
        if (file.Thumbnail != null)
            ShowPreview(file, reload: false);
        ResetResult(file);
        // The table view is rebuilt, so it no longer shows the discarded result.
        if (ReferenceEquals(file, SelectedFile))
            ShowSelectedResult();
    }

    private static void ResetResult(FileOcrItem file)
    {
        file.DetectedGrids = Array.Empty<ComplexTableGrid>();
        file.CurrentGrid = null;
        file.HasDetectedTable = false;
        file.RecognitionCompleted = false;
        file.Progress = 0;
        file.IsProgressIndeterminate = false;
        file.ProgressText = LocalizationService.Current["Ui.FileOcrItem.progressText.Text01"];
        file.Status = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanRecognize))]
    private async Task AuditDuplicates()
    {
        // A snapshot, so removals made after the audit do not change the list being scanned.
        var scan = await ScanDuplicatesAsync(Files.ToList());
        if (scan.Groups.Count == 0)
        {
            Dialog.ToastInfo(LocalizationService.Current["Ui.FileRecognitionViewModel.AuditDuplicates.Text01"]);
            return;
        }

        // beforeStart is false: the audit is shown on its own, not as a step before recognition.
        var choice = await new DuplicateAuditService().ShowAuditAsync(scan.Groups, Files.Count, beforeStart: false);
        if (choice == ContentDialogResult.Primary)
            RemoveSuggestedDuplicates(scan.Groups);
    }

    /// <summary>
    /// Fingerprints the files and marks the suspected duplicates and the nearly blank images on
    /// their rows.
    /// </summary>
    internal async Task<DuplicateScanResult> ScanDuplicatesAsync(IReadOnlyList<FileOcrItem> files)
    {
        // Hashing runs on the thread pool. The flags are set after the await, back on the caller's
        // context.
        var fingerprints = await Task.Run(() => files
            .Select(file => ((FileOcrItem?)file, PerceptualHash.Compute(file.FilePath)))
            .ToList());
        var scan = new DuplicateChecker().Scan(fingerprints);
        // Every scanned file loses its old mark first, so a file no longer in a group is
        // unflagged. Files outside the scan keep their marks.
        foreach (var file in files)
            file.ClearDuplicateFlag();
        foreach (var member in scan.Groups.SelectMany(group => group.Members))
        {
            member.File.IsDuplicateSuspect = true;
            member.File.DuplicateNote = member.Note;
        }
        // A nearly blank image's note replaces any duplicate note set just above.
        foreach (var file in scan.FlatFiles)
        {
            file.IsFlatImage = true;
            file.DuplicateNote = LocalizationService.Current["Ui.FileRecognitionViewModel.ScanDuplicatesAsync.Text01"];
        }
        return scan;
    }

    /// <summary>Keeps each group's first member and removes the others from the queue.</summary>
    private void RemoveSuggestedDuplicates(IEnumerable<DuplicateGroup> groups)
    {
        // Skip(1) keeps the first member of each group.
        foreach (var member in groups.SelectMany(group => group.Members.Skip(1)))
            Files.Remove(member.File);
        // The selection moves to the first remaining file only if the selected one was removed.
        if (SelectedFile != null && !Files.Contains(SelectedFile))
            SelectedFile = Files.FirstOrDefault();
    }

    /// <summary>Recognises every queued file that has no result yet.</summary>
    [RelayCommand(CanExecute = nameof(CanRecognize))]
    private async Task Recognize()
    {
        // Files that already have a result are skipped; RecognizeSelected redoes a single file.
        var pending = Files.Where(file => !file.RecognitionCompleted).ToList();
        if (pending.Count == 0)
        {
            Dialog.ToastInfo(LocalizationService.Current["Ui.FileRecognitionViewModel.Recognize.Text01"]);
            return;
        }

        await RunWithPromptsAsync(pending, auditDuplicates: true);
    }

    /// <summary>Recognises the selected file again, even if it already has a result.</summary>
    [RelayCommand(CanExecute = nameof(CanRecognizeSelected))]
    private async Task RecognizeSelected()
    {
        if (SelectedFile is { } file)
            await RunWithPromptsAsync([file], auditDuplicates: false);
    }

    private async Task RunWithPromptsAsync(List<FileOcrItem> files, bool auditDuplicates)
    {
        var engineKey = _ocrFactory.Current.Key;
        var configError = _ocrFactory.GetCurrentConfigError();
        // Checks run in this order and stop at the first failure: engine configuration, engine
        // entitlement, then batch size. The batch size is the count before any duplicates are
        // removed.
        if (!string.IsNullOrEmpty(configError))
        {
            await Dialog.OfferOcrSetupWizardAsync(configError, engineKey);
            return;
        }

        var engineDecision = await _entitlements.CheckOcrEngineAsync(engineKey);
        if (!engineDecision.Allowed)
        {
            await Dialog.OfferEntitlementAsync(engineDecision);
            return;
        }

        var batchDecision = await _entitlements.CheckBatchAsync(false, files.Count);
        if (!batchDecision.Allowed)
        {
            await Dialog.OfferEntitlementAsync(batchDecision);
            return;
        }

        if (auditDuplicates)
        {
            var scan = await ScanDuplicatesAsync(files);
            if (scan.Groups.Count > 0)
            {
                // Primary removes the suggested duplicates, Secondary keeps them, Close cancels.
                var choice = await new DuplicateAuditService().ShowAuditAsync(scan.Groups, files.Count, beforeStart: true);
                // Closing the audit dialog cancels the run; Secondary continues with every file.
                if (choice == ContentDialogResult.None)
                    return;
                if (choice == ContentDialogResult.Primary)
                {
                    RemoveSuggestedDuplicates(scan.Groups);
                    // Narrowed to the files still queued after the removal, in their original
                    // order.
                    files = files.Where(Files.Contains).ToList();
                }
            }
        }

        try
        {
            // Engine failures come back in the result rather than as exceptions. The catch covers
            // whatever else escapes the run.
            var result = await RecognizeFilesAsync(files);
            if (result.FatalError is OcrEngineException ocrError)
                await Dialog.OfferOcrRecoveryAsync(ocrError.Message, ocrError.Category, null, engineKey);
            else if (result.FatalError != null)
                await Dialog.Error(result.FatalError.Message, LocalizationService.Current["Ui.RecognitionService.StartBatchOcr.Text01"]);
        }
        catch (Exception ex)
        {
            Status = LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text04", ("p0", ex.Message));
            await Dialog.Error(ex.Message, LocalizationService.Current["Ui.RecognitionService.StartBatchOcr.Text01"]);
        }
    }

    /// <summary>
    /// Recognises the files with the selected engine through the batch scheduler, which authorises
    /// the run against the regular-batch limit and the engine first. Results are committed as each
    /// file ends; finished files keep their results on pause, cancel or a fatal engine error.
    /// </summary>
    internal async Task<BatchExecutionResult> RecognizeFilesAsync(IReadOnlyList<FileOcrItem> files)
    {
        var engine = _ocrFactory.Current;
        // The local-only scope lasts the whole run and is released when the method returns,
        // whether normally or by an exception.
        using var localOnly = LocalOnlyExecution.EnterIfLocal(engine.Key);
        // The finally below runs before this using disposes the source. _cts is therefore cleared
        // before disposal, and Cancel stops seeing this run first.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        IsRunning = true;
        var done = 0;
        Progress = 0;
        ProgressText = $"0/{files.Count}";
        Status = LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text01", ("p0", files.Count));
        foreach (var file in files)
            ResetResult(file);
        try
        {
            var result = await BatchExecutionScheduler.RunAsync(
                files,
                1,
                (file, _, token) => RecognizeFileAsync(file, engine, token),
                (file, _, outcome) =>
                {
                    CommitFile(file, outcome);
                    done++;
                    // Share of files finished, as a percentage. 3 of 8 gives 37.5.
                    Progress = done * 100.0 / files.Count;
                    ProgressText = $"{done}/{files.Count}";
                },
                static exception => exception is OcrEngineException { IsFatal: true },
                cts.Token,
                () => _entitlements.AuthorizeBatchExecutionAsync(false, files.Count, engine.Key));

            // Files the cancel kept from starting are marked like the ones it stopped.
            if (result.Canceled)
                MarkCanceled(files.Skip(result.Started));
            // RecognitionCompleted was reset for every file above, so this counts only files
            // finished in this run.
            var succeeded = files.Count(file => file.RecognitionCompleted);
            // A fatal error takes precedence over a cancel in the status, and a cancel over the
            // normal summary.
            Status = result.FatalError != null
                ? LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text04", ("p0", result.FatalError.Message))
                : result.Canceled
                    ? LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text03", ("p0", succeeded), ("p1", files.Count))
                    : LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text02", ("p0", succeeded), ("p1", files.Count));
            return result;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelled before any file was started.
            MarkCanceled(files);
            Status = LocalizationService.Current.Format("Ui.FileRecognitionViewModel.RecognizeFilesAsync.Text03", ("p0", 0), ("p1", files.Count));
            return new BatchExecutionResult { Canceled = true };
        }
        finally
        {
            _cts = null;
            // A pause never outlives its run.
            _pause.Resume();
            IsPaused = false;
            IsRunning = false;
            // HasResults depends on each item's state, and Files.CollectionChanged does not report
            // that, so export availability is refreshed here.
            ExportResultsCommand.NotifyCanExecuteChanged();
        }
    }

    private static void MarkCanceled(IEnumerable<FileOcrItem> files)
    {
        foreach (var file in files)
            file.Status = LocalizationService.Current["Ui.FileRecognitionViewModel.CommitFile.Text03"];
    }

    /// <summary>
    /// Loads and straightens one file, finds its tables and reads them in one page pass. Waits at
    /// the stage boundaries while paused.
    /// </summary>
    private async Task<IReadOnlyList<ComplexTableGrid>> RecognizeFileAsync(FileOcrItem file, IOcrEngine engine, CancellationToken token)
    {
        // Each file waits here while paused before it starts. A file that has started runs to its
        // next stage boundary.
        await _pause.WaitIfPausedAsync(token);
        BatchExecutionScheduler.ThrowIfDispatchStopped();
        file.Status = LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text05"];
        file.IsProgressIndeterminate = true;
        file.ProgressText = LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text01"];

        using var image = await LoadImageAsync(file);
        // The load step takes no token, so a cancel during loading is honoured here, before table
        // detection.
        token.ThrowIfCancellationRequested();
        // Grids with no cells are dropped. A file left with none still succeeds, and CommitFile
        // marks it as having no table.
        var grids = (await _imageService.GetComplexTableGridsAsync(image)).Where(grid => grid.Cells.Count > 0).ToList();
        if (grids.Count == 0)
            return grids;

        await _pause.WaitIfPausedAsync(token);
        file.ProgressText = LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text02"];
        var progress = new Progress<OcrRecognitionProgress>(report => ShowOcrProgress(file, report));
        // The same grid objects are returned after this pass; CommitFile stores them as the file's
        // result.
        await PageTableOcrProcessor.RecognizeAsync(image, grids, engine, token, progress, _accuracyAccess);
        return grids;
    }

    /// <summary>The straightened image, turned by the file's manual rotation.</summary>
    private async Task<Mat> LoadImageAsync(FileOcrItem file)
    {
        var image = await _imageService.LoadAndCorrectAsync(file.FilePath);
        // Any value outside 1..3, including 0, means no turn. Rotate keeps the value in 0..3.
        RotateFlags? flags = file.ManualRotationQuarterTurns switch
        {
            1 => RotateFlags.Rotate90Clockwise,
            2 => RotateFlags.Rotate180,
            3 => RotateFlags.Rotate90Counterclockwise,
            _ => null
        };
        if (flags is not { } rotation)
            return image;
        // The straightened image is released once rotated. The caller's using owns whichever Mat
        // is returned.
        var rotated = new Mat();
        Cv2.Rotate(image, rotated, rotation);
        image.Dispose();
        return rotated;
    }

    /// <summary>Stage 0: OCR started; stage 1: n of total requests done; stage 2: OCR done.</summary>
    private static void ShowOcrProgress(FileOcrItem file, OcrRecognitionProgress report)
    {
        switch (report.Stage)
        {
            // A report with Total 0 falls to the default branch, so there is no division by zero.
            // 3 of 12 requests shows 25.
            case 1 when report.Total > 0:
                file.IsProgressIndeterminate = false;
                file.Progress = report.Completed * 100.0 / report.Total;
                file.ProgressText = $"{report.Completed}/{report.Total}";
                break;
            case 2:
                file.IsProgressIndeterminate = true;
                file.ProgressText = LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text04"];
                break;
            default:
                file.IsProgressIndeterminate = true;
                file.ProgressText = LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text02"];
                break;
        }
    }

    private void CommitFile(FileOcrItem file, BatchItemOutcome<IReadOnlyList<ComplexTableGrid>> outcome)
    {
        file.IsProgressIndeterminate = false;
        if (outcome.Succeeded)
        {
            // A success with no value is treated as a file with no tables.
            var grids = outcome.Value ?? Array.Empty<ComplexTableGrid>();
            file.DetectedGrids = grids;
            file.HasDetectedTable = grids.Count > 0;
            file.CurrentGrid = grids.FirstOrDefault();
            file.RecognitionCompleted = true;
            file.Progress = 100;
            file.ProgressText = string.Empty;
            file.Status = file.HasDetectedTable
                ? LocalizationService.Current["Ui.FileRecognitionViewModel.CommitFile.Text01"]
                : LocalizationService.Current["Ui.FileRecognitionViewModel.RecognizeFileAsync.Text03"];
            file.RefreshResultSummary();
        }
        else
        {
            file.Progress = 0;
            file.ProgressText = string.Empty;
            file.Status = outcome.Canceled
                ? LocalizationService.Current["Ui.FileRecognitionViewModel.CommitFile.Text03"]
                : LocalizationService.Current.Format("Ui.FileRecognitionViewModel.CommitFile.Text02", ("p0", outcome.Error?.Message ?? string.Empty));
        }

        if (ReferenceEquals(file, SelectedFile))
            ShowSelectedResult();
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void TogglePause()
    {
        if (_pause.IsPaused)
        {
            _pause.Resume();
            Status = LocalizationService.Current["Ui.FileRecognitionViewModel.TogglePause.Text02"];
        }
        else
        {
            _pause.Pause();
            Status = LocalizationService.Current["Ui.FileRecognitionViewModel.TogglePause.Text01"];
        }
        // Mirrors the pause source, so the view shows its real state.
        IsPaused = _pause.IsPaused;
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel()
    {
        // Read once, because the run's finally may clear _cts meanwhile. Checking
        // IsCancellationRequested keeps a second press from cancelling again or resetting the
        // status.
        var cts = _cts;
        if (cts is { IsCancellationRequested: false })
        {
            cts.Cancel();
            Status = LocalizationService.Current["Ui.TemplateRecognitionViewModel.CancelRecognize.Text01"];
        }
    }

    /// <summary>
    /// The handler moves with the selection, so only the selected file's grid changes redraw the
    /// table.
    /// </summary>
    partial void OnSelectedFileChanged(FileOcrItem? oldValue, FileOcrItem? newValue)
    {
        if (oldValue != null)
            oldValue.PropertyChanged -= SelectedFile_PropertyChanged;
        if (newValue != null)
            newValue.PropertyChanged += SelectedFile_PropertyChanged;
        ShowSelectedResult();
    }

    /// <summary>Choosing another of the file's grids shows that grid.</summary>
    private void SelectedFile_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FileOcrItem.Cells))
            ShowSelectedResult();
    }

    /// <summary>
    /// Rows hold, for each column, the cell covering that slot (a merged cell fills all of its
    /// slots); a slot no cell covers gets an empty cell.
    /// </summary>
    private void ShowSelectedResult()
    {
        var cells = SelectedFile?.Cells ?? new ObservableCollection<TableCell>();
        // Size is the furthest edge any cell reaches, with a span of 0 or less counted as 1. A
        // cell at row 2 with RowSpan 3 makes at least 5 rows.
        var rowCount = cells.Count == 0 ? 0 : cells.Max(cell => cell.RowIndex + Math.Max(1, cell.RowSpan));
        var columnCount = cells.Count == 0 ? 0 : cells.Max(cell => cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));
        var slots = new TableCell?[rowCount, columnCount];
        foreach (var cell in cells.Where(cell => cell.RowIndex >= 0 && cell.ColumnIndex >= 0)
                     .OrderBy(cell => cell.RowIndex).ThenBy(cell => cell.ColumnIndex))
            for (var row = cell.RowIndex; row < cell.RowIndex + Math.Max(1, cell.RowSpan); row++)
                for (var column = cell.ColumnIndex; column < cell.ColumnIndex + Math.Max(1, cell.ColumnSpan); column++)
                    slots[row, column] ??= cell;

        var rows = new List<RestoredTableRow>(rowCount);
        for (var row = 0; row < rowCount; row++)
        {
            var rowCells = new TableCell[columnCount];
            for (var column = 0; column < columnCount; column++)
                rowCells[column] = slots[row, column] ?? new TableCell { RowIndex = row, ColumnIndex = column };
            rows.Add(new RestoredTableRow(row, rowCells));
        }

        // A selected cell that is not part of the new table is dropped, so MarkReviewed cannot
        // toggle a cell that is no longer shown.
        if (SelectedCell != null && !cells.Contains(SelectedCell))
            SelectedCell = null;
        Cells = cells;
        ResultRowCount = rowCount;
        ResultColumnCount = columnCount;
        RestoredRows = rows;
        CopyResultsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedCell))]
    private void MarkReviewed()
    {
        if (SelectedCell is not { } cell)
            return;
        cell.IsReviewed = !cell.IsReviewed;
        // The review mark toggles, and the file's summary is recomputed to include it.
        SelectedFile?.RefreshResultSummary();
    }

    /// <summary>The selected file's table as tab-separated lines; a merged cell's text appears once.</summary>
    internal string BuildResultText() => string.Join(Environment.NewLine, RestoredRows.Select(row =>
        string.Join("\t", row.Cells.Select((cell, column) =>
            cell.RowIndex == row.RowIndex && cell.ColumnIndex == column
                ? (cell.Text ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ")
                : string.Empty))));

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private void CopyResults()
    {
        try
        {
            // Setting the clipboard can throw when another process holds it, so failures become a
            // toast.
            System.Windows.Clipboard.SetText(BuildResultText());
            Dialog.ToastSuccess(LocalizationService.Current["Ui.FileRecognitionViewModel.CopyResults.Text01"]);
        }
        catch (Exception ex)
        {
            Dialog.ToastError(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.CopyResults.Text02", ("p0", ex.Message)));
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportResults()
    {
        // Used only to build the merge prompt. ExportFilesAsync takes its own list and candidates
        // when it runs.
        var files = Files.Where(BatchExcelExportService.HasResults).ToList();
        var mode = await Dialog.Choose(
            LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text02"],
            LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text03"],
            LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text04"],
            LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text05"],
            LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"]);
        if (mode == ContentDialogResult.None)
            return;

        // Pages that look like one table continued are offered for merging into one sheet.
        var merge = false;
        var candidates = new CrossPageContinuationService().FindCandidates(files);
        if (candidates.Count > 0)
        {
            // At most 8 pairs are listed; the count in the message covers all of them.
            var pairs = string.Join(Environment.NewLine, candidates.Take(8)
                .Select(candidate => $"• {candidate.PreviousPage.FileName} → {candidate.NextPage.FileName}：{candidate.Explanation}"));
            merge = await Dialog.Choose(
                LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ExportResults.Text06", ("p0", candidates.Count), ("p1", pairs)),
                LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text07"],
                LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text08"],
                LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text09"],
                string.Empty) == ContentDialogResult.Primary;
        }

        // Primary in the mode dialog means one workbook per file.
        var separate = mode == ContentDialogResult.Primary;
        string target;
        if (separate)
        {
            var folder = new OpenFolderDialog { Title = LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text10"] };
            if (folder.ShowDialog() != true)
                return;
            target = folder.FolderName;
        }
        else
        {
            var save = new SaveFileDialog
            {
                Filter = LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text01"],
                FileName = $"OCR_Result_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true
            };
            if (save.ShowDialog() != true)
                return;
            target = save.FileName;
        }

        var result = await ExportFilesAsync(target, separate, merge);
        // Without errors, the toast repeats the Status that ExportFilesAsync set.
        if (result.Errors.Count > 0)
            await Dialog.Error(
                LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ExportFilesAsync.Text03", ("p0", result.Errors.Count), ("p1", Environment.NewLine + string.Join(Environment.NewLine, result.Errors))),
                LocalizationService.Current["Ui.FileRecognitionViewModel.ExportResults.Text11"]);
        else
            Dialog.ToastSuccess(Status);
    }

    /// <summary>
    /// Writes every file with results, either one workbook per file into the folder
    /// <paramref name="target"/> or all tables into the one workbook <paramref name="target"/>.
    /// With <paramref name="mergeContinuations"/> the pages found to continue a table are merged
    /// into one sheet.
    /// </summary>
    internal async Task<BatchExcelExportResult> ExportFilesAsync(string target, bool oneWorkbookPerFile, bool mergeContinuations)
    {
        IsExporting = true;
        try
        {
            Status = LocalizationService.Current["Ui.FileRecognitionViewModel.ExportFilesAsync.Text01"];
            var files = Files.Where(BatchExcelExportService.HasResults).ToList();
            var candidates = mergeContinuations
                ? new CrossPageContinuationService().FindCandidates(files)
                : Array.Empty<CrossPageContinuationCandidate>();
            var service = new BatchExcelExportService();
            var batches = service.CreateBatches(files, candidates);
            var reporter = new Progress<int>(count =>
            {
                // With no batches progress stays at 0, avoiding a division by zero. 2 of 5 batches
                // shows 40.
                Progress = batches.Count == 0 ? 0 : count * 100.0 / batches.Count;
                ProgressText = $"{count}/{batches.Count}";
            });
            // Writing runs on the thread pool. The Progress<int> created on the UI thread posts
            // its reports back there.
            var result = await Task.Run(() => oneWorkbookPerFile
                ? service.ExportSeparate(target, batches, reporter)
                : ExportCombined(target, batches));
            Status = LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ExportFilesAsync.Text02", ("p0", result.Succeeded), ("p1", target));
            return result;
        }
        finally
        {
            IsExporting = false;
        }
    }

    private static BatchExcelExportResult ExportCombined(string path, IReadOnlyList<ExcelExportBatch> batches)
    {
        try
        {
            new ExcelExportService().ExportTables(path, batches.SelectMany(batch => batch.Tables));
            // The combined export counts as one workbook when it succeeds. On failure it returns
            // the file name and message instead of throwing.
            return new BatchExcelExportResult(1, Array.Empty<string>());
        }
        catch (Exception ex)
        {
            return new BatchExcelExportResult(0, [$"{Path.GetFileName(path)}：{ex.Message}"]);
        }
    }
}
