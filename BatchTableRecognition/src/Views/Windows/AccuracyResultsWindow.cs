/*
 * Builds a WPF window that summarizes accuracy run reports and lists candidate cell corrections in
 * a read-only grid. It lets the user apply the selected candidate to its table cell and undo that
 * change. Rows come first from each grid cell's current candidate, then from report candidates
 * whose CellId parses to a cell index. With no grids, rows come from the reports alone, carry no
 * cell, and Apply stays disabled. Apply compares the row's captured revision, text and evidence
 * with the cell before writing, and pushes the prior state onto a stack. Undo pops that stack in
 * last-in order and restores a cell only while its revision still matches.
 */
using System.Windows;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.TableGrid;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using Button = System.Windows.Controls.Button;
using Dock = System.Windows.Controls.Dock;
using DockPanel = System.Windows.Controls.DockPanel;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Binding = System.Windows.Data.Binding;
using Selector = System.Windows.Controls.Primitives.Selector;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Style = System.Windows.Style;
using Setter = System.Windows.Setter;
using FrameworkElement = System.Windows.FrameworkElement;
using Collection = System.Collections.ObjectModel.Collection<System.Windows.SetterBase>;

namespace BatchTableRecognition.Views.Windows;

/// <summary>
/// Review window for model output. Every copied and formatted position is
/// read only; only cells still bound to the exact grid and revision can be
/// changed, and each change has its own undo token.
/// </summary>
public sealed class AccuracyResultsWindow : Window
{
    /// <summary>
    /// Only grids with a non-null report contribute reports, but every grid is passed on so that
    /// its cells can be listed and edited.
    /// </summary>
    public AccuracyResultsWindow(IReadOnlyList<ComplexTableGrid> grids) : this(
        grids.Where(g => g.AccuracyReport is not null).Select(g => g.AccuracyReport!).ToArray(),
        grids)
    {
    }

    /// <summary>
    /// With an empty grid list, rows carry no cell, so Apply is disabled and the window only
    /// displays evidence.
    /// </summary>
    public AccuracyResultsWindow(IReadOnlyList<AccuracyRunReport> reports) : this(reports, Array.Empty<ComplexTableGrid>())
    {
    }

    private AccuracyResultsWindow(
        IReadOnlyList<AccuracyRunReport> reports,
        IReadOnlyList<ComplexTableGrid> grids)
    {
        Title = AccuracyText.Get("Details");
        Width = 960;
        Height = 650;
        MinWidth = 650;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Summary docks to the top, while the notice and actions dock to the bottom. The table is
        // added last so that it fills the remaining space.
        var layout = new DockPanel { Margin = new Thickness(18) };
        Content = layout;

        var summary = new TextBlock
        {
            Text = Summary(reports),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(summary, Dock.Top);
        layout.Children.Add(summary);

        var notice = new TextBlock
        {
            Text = AccuracyText.Get("EvidenceNotice"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        DockPanel.SetDock(notice, Dock.Bottom);
        layout.Children.Add(notice);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var apply = new Button { Content = AccuracyText.Get("Apply"), Margin = new Thickness(0, 0, 8, 0) };
        var undo = new Button { Content = AccuracyText.Get("Undo") };
        actions.Children.Add(apply);
        actions.Children.Add(undo);
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);

        // The first pass lists each cell's current candidate. Positions are one-based, so RowIndex
        // 0 and ColumnIndex 2 show as "R1 C3". The revision captured here is what Apply later
        // checks.
        var rows = new List<CandidateRow>();
        foreach (var grid in grids)
            for (var i = 0; i < grid.Cells.Count; i++)
                if (grid.Cells[i].AccuracyCandidate is { } evidence)
                {
                    var cell = grid.Cells[i];
                    rows.Add(new CandidateRow(
                        $"{grid.PageTableNumber}: R{cell.RowIndex + 1} C{cell.ColumnIndex + 1}",
                        evidence.Before, evidence.EffectiveText,
                        AccuracyText.CandidateSource(evidence), AccuracyText.Get(evidence.Decision),
                        cell, cell.AccuracyRevision, evidence));
                }
        if (grids.Count == 0)
        {
            // With no grids, CellId is only a label. Cell is null and the revision is 0, so
            // Apply's pattern match never accepts these rows.
            foreach (var report in reports)
                foreach (var evidence in report.Candidates)
                    rows.Add(new CandidateRow(
                        report.SourceLabel + " / " + evidence.CellId,
                        evidence.Before, evidence.EffectiveText, AccuracyText.CandidateSource(evidence),
                        AccuracyText.Get(evidence.Decision), null, 0, evidence));
        }
        else
        {
            foreach (var grid in grids)
            {
                var report = grid.AccuracyReport;
                if (report is null) continue;
                foreach (var evidence in report.Candidates)
                {
                    // CellId must parse to an index inside grid.Cells. For example, "7" on a grid
                    // with 5 cells is skipped, as are non-numeric ids.
                    if (!int.TryParse(evidence.CellId, out var i) || i < 0 || i >= grid.Cells.Count)
                        continue;
                    var cell = grid.Cells[i];
                    // The cell's current candidate is already listed above.
                    if (ReferenceEquals(cell.AccuracyCandidate, evidence))
                        continue;
                    rows.Add(new CandidateRow(
                        $"{grid.PageTableNumber}: R{cell.RowIndex + 1} C{cell.ColumnIndex + 1}",
                        evidence.Before, evidence.EffectiveText, AccuracyText.CandidateSource(evidence),
                        AccuracyText.Get(evidence.Decision), cell, cell.AccuracyRevision, evidence));
                }
            }
        }
        var table = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            CanUserAddRows = false, ItemsSource = rows,
            SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single
        };
        // Each header key is also the CandidateRow property bound by the column, so renaming one
        // requires renaming the other.
        foreach (var name in new[] { "Position", "Before", "Candidate", "Source", "Decision" })
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            // Only the Candidate column shows a tooltip, which is bound to RawCandidate so the
            // unprocessed model text is visible next to the effective text.
            if (name == "Candidate")
                style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                    new Binding("RawCandidate")));
            table.Columns.Add(new DataGridTextColumn
            {
                Header = AccuracyText.Get(name), Binding = new Binding(name),
                Width = name == "Position" ? 130 : 240, MinWidth = 100,
                ElementStyle = style
            });
        }
        layout.Children.Add(table);

        // Each entry keeps the cell, its text and review flag from before Apply, and the cell's
        // revision at that time, which Undo later compares.
        var changes = new Stack<(TableCell Cell, string Text, bool Reviewed, long Revision)>();
        // Apply is enabled only when cells exist. Undo is enabled only while the stack holds
        // entries.
        apply.IsEnabled = grids.Count > 0;
        undo.IsEnabled = false;
        apply.Click += (_, _) =>
        {
            // Rows without a live cell, and an empty selection, leave the cell untouched.
            if (table.SelectedItem is not CandidateRow { Cell: { } cell } row)
                return;
            // The rows are a confirmation snapshot, not a live editor. If
            // the user or another pass changed the cell meanwhile, never
            // overwrite it with stale text.
            if (cell.AccuracyRevision != row.Revision
                || cell.IsReviewed
                || cell.Text != row.Before
                || !ReferenceEquals(cell.AccuracyCandidate, row.Evidence)
                && !reports.Any(r => r.Candidates.Any(c => ReferenceEquals(c, row.Evidence))))
            {
                notice.Text = AccuracyText.Get("Stale");
                return;
            }
            // The prior state is captured before the write. Apply does not alter the revision, so
            // the pushed revision equals the row's revision.
            var previous = (cell, cell.Text, cell.IsReviewed);
            cell.Text = row.Candidate;
            cell.IsReviewed = true;
            changes.Push((previous.cell, previous.Text, previous.IsReviewed, cell.AccuracyRevision));
            undo.IsEnabled = true;
        };
        undo.Click += (_, _) =>
        {
            // An empty stack makes Undo do nothing.
            if (!changes.TryPop(out var previous)) return;
            // Restore only the particular expected change. If another action
            // has already changed the cell, never overwrite it.
            if (previous.Cell.AccuracyRevision == previous.Revision)
            {
                previous.Cell.Text = previous.Text;
                previous.Cell.IsReviewed = previous.Reviewed;
            }
            else
            {
                notice.Text = AccuracyText.Get("Stale");
            }
            // Undo is disabled once the last entry is popped.
            undo.IsEnabled = changes.Count > 0;
        };
    }

    /// <summary>
    /// Counts are summed across all reports. For example, two reports with 3 AppliedChanges each
    /// show 6. Elapsed seconds are added the same way.
    /// </summary>
    public static string Summary(IReadOnlyList<AccuracyRunReport> reports)
    {
        // An empty report list returns a single message instead of a summary of zeros.
        if (reports.Count == 0) return AccuracyText.Get("NoReport");
        var lines = new List<string>();
        lines.Add(AccuracyText.Format("Summary",
            reports.Sum(r => r.InitialReviewCount), reports.Sum(r => r.RemainingReviewCount),
            reports.Sum(r => r.AppliedChanges), reports.Sum(r => r.FilledBlanks),
            reports.Sum(r => r.ReviewResolved), reports.Sum(r => r.ReviewAdded),
            reports.Sum(r => r.ProcessedCells), reports.Sum(r => r.Elapsed.TotalSeconds)));
        var usage = reports.SelectMany(r => r.Usage).ToArray();
        // Non-local requests are grouped per engine key. Each group reports its total, the
        // succeeded count, and every other state counted as not succeeded.
        foreach (var group in usage.Where(x => !x.IsLocal).GroupBy(x => x.EngineKey))
            lines.Add(AccuracyText.Format("Usage", AccuracyText.Engine(group.Key),
                group.Count(), group.Count(x => x.State == AccuracyRequestState.Succeeded),
                group.Count(x => x.State != AccuracyRequestState.Succeeded)));
        // The local-usage line appears only when every request was local. Mixed usage shows just
        // the per-engine lines.
        if (usage.Length == 0) lines.Add(AccuracyText.Get("NoRequests"));
        else if (usage.All(x => x.IsLocal)) lines.Add(AccuracyText.Format("LocalUsage", usage.Length));
        // Distinct is applied to the localized status texts, so reports sharing a status produce
        // one line.
        lines.AddRange(reports.Select(r => AccuracyText.Get(r.Status)).Distinct());
        // A null ResourceNotices list counts as empty. Duplicates are removed using the notice
        // type's equality before formatting.
        lines.AddRange(reports.SelectMany(r => r.ResourceNotices ?? Array.Empty<AccuracyResourceNotice>())
            .Distinct()
            .Select(n => AccuracyText.Engine(n.EngineKey) + ": " + AccuracyText.Get(n.Reason)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Evidence keeps a reference to the candidate object so Apply can compare identity, not just
    /// text.
    /// </summary>
    private sealed record CandidateRow(
        string Position, string Before, string Candidate,
        string Source, string Decision, TableCell? Cell, long Revision,
        AccuracyCandidate Evidence)
    {
        /// <summary>
        /// The tooltip text is a localized label, a line break, then the candidate's raw text.
        /// </summary>
        public string RawCandidate => AccuracyText.Get("RawCandidate") + ":\n" + Evidence.Candidate;
    }
}
