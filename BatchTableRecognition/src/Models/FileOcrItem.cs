/*
 * Observable view model for one file in the batch list. The CommunityToolkit source generator
 * turns each annotated field into a change-notifying property. Setting CurrentGrid replaces Cells
 * with that grid's cells and raises a change for ResultSummary. ResultSummary is rebuilt on every
 * read from Cells, CurrentGrid and DetectedGrids. ClearDuplicateFlag resets the three
 * duplicate-related properties together.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.TableGrid;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatchTableRecognition.Models;

public partial class FileOcrItem : ObservableObject
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string SourceFilePath { get; set; } = string.Empty;
    public int? SourcePageNumber { get; set; }
    [ObservableProperty]
    private bool hasDetectedTable;
    public bool RecognitionCompleted { get; set; }
    public int ManualRotationQuarterTurns { get; set; }
    public System.Windows.Media.Imaging.BitmapSource? Thumbnail { get; set; }
    [ObservableProperty]
    private ImageSource? image;

    [ObservableProperty]
    private ComplexTableGrid? currentGrid;

    [ObservableProperty]
    private IReadOnlyList<ComplexTableGrid> detectedGrids = Array.Empty<ComplexTableGrid>();

    [ObservableProperty]
    public ObservableCollection<TableCell> cells = new();

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private bool isProgressIndeterminate;

    [ObservableProperty]
    private string progressText = LocalizationService.Current["Ui.FileOcrItem.progressText.Text01"];

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isDuplicateSuspect;

    [ObservableProperty]
    private bool isFlatImage;

    [ObservableProperty]
    private string duplicateNote = string.Empty;

    public string ResultSummary
    {
        get
        {
            // Returns a dash when there are no cells, which covers both a missing grid and an
            // empty one.
            if (Cells is null || Cells.Count == 0) return "-";
            var reviewCount = Cells.Count(cell => cell.NeedsReview);
            // Cells needing review take priority in the warning text. The structure warning
            // appears only when no cell needs review but the grid asks for structure review or has
            // content warnings.
            var structureWarning = CurrentGrid?.RequiresStructureReview == true
                || CurrentGrid?.ContentWarnings.Count > 0;
            var warningText = reviewCount > 0
                ? LocalizationService.Current.Format("Ui.FileOcrItem.ResultSummary.Text01", ("p0", reviewCount))
                : structureWarning ? LocalizationService.Current["Ui.FileOcrItem.ResultSummary.Text02"] : string.Empty;
            // The multi-table suffix is added only when more than one grid was detected; e.g. 3
            // grids pass p0 = 3.
            var multiSuffix = DetectedGrids.Count > 1
                ? LocalizationService.Current.Format("Ui.FileOcrItem.ResultSummary.Text03", ("p0", DetectedGrids.Count))
                : string.Empty;
            var baseSummary = LocalizationService.Current.Format("Ui.FileOcrItem.ResultSummary.Text04", ("p0", Cells.Count), ("p1", multiSuffix), ("p2", warningText));
            // Accuracy lines come from every detected grid that has a report, not only the current
            // one, and are appended on a new line.
            var reports = DetectedGrids.Where(g => g.AccuracyReport is not null).Select(g => g.AccuracyReport!).ToArray();
            if (reports.Length == 0) return baseSummary;
            return baseSummary + Environment.NewLine
                + Views.Windows.AccuracyResultsWindow.Summary(reports);
        }
    }

    // 表格网格迁移/重建后刷新摘要显示(含准确率)
    public void RefreshResultSummary() => OnPropertyChanged(nameof(ResultSummary));

    // 用户手动处理某个条目后清除重复标识
    public void ClearDuplicateFlag()
    {
        IsDuplicateSuspect = false;
        IsFlatImage = false;
        DuplicateNote = string.Empty;
    }

    partial void OnCurrentGridChanged(ComplexTableGrid? value)
    {
        // Cells becomes the grid's own collection, so edits to Cells reach the grid. A null grid
        // yields a new empty collection rather than null.
        Cells = value?.Cells ?? new ObservableCollection<TableCell>();
        // ResultSummary is a computed property the generator does not track, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(ResultSummary));
    }
}
