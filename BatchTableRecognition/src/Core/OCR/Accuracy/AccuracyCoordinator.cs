/*
 * Runs extra OCR passes over a table grid's cells and records what they found as per-cell
 * candidates and a run report, without changing cell text itself. RunAsync snapshots every cell,
 * checks whether the run may go ahead, picks target crops, and sends them as montage sheets to the
 * primary engine and then to any secondary engines. For a local primary engine it also runs
 * per-line recognition, and when secondary engines were requested it adjudicates the candidates
 * gathered for each cell. A set of local functions shares the snapshot arrays, usage list,
 * evidence list, notices and status, and writes a progress report to grid.AccuracyReport at each
 * checkpoint. The report is written again when the run is cancelled.
 */
using System.Diagnostics;

using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Properties;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// Stateless entry point; all state for a run lives in the locals of RunAsync.
/// </summary>
public static class AccuracyCoordinator
{
    /// <summary>
    /// A key counts as supported only when AccuracyProviders knows a provider for it; RunAsync
    /// stops early with "platform-budget-unchanged" otherwise.
    /// </summary>
    public static bool SupportsAdditionalRequests(string key) => AccuracyProviders.Provider(key) != null;

    public static async Task<AccuracyRunReport> RunAsync(Mat image, ComplexTableGrid grid, IOcrEngine engine, AccuracyOptions options, CancellationToken token, IAccuracyEngineAccess? access = null)
    {
        // When disabled, the caller gets null rather than a report, and the grid's report is not
        // touched.
        if (!options.Enabled)
        {
            return null!;
        }

        var textMode = CellTextFormatting.Parse(Settings.Default.CellTextLineBreakMode);
        // The page scope is held for the whole run, and TryReserve counts requests against it, so
        // every pass below shares one per-page request budget.
        using var _ = AccuracyPageScope.Enter();
        var timer = Stopwatch.StartNew();
        var cells = grid.Cells.ToArray();
        // Each snapshot's id is the cell's index in this array, and the code turns every CellId
        // back into an index with int.Parse.
        var before = cells.Select((c, i) => Snapshot(c, i)).ToArray();
        // Revisions and topology are captured up front so that edits made while awaits are pending
        // can be detected and those cells left alone.
        var revisions = cells.Select(c => c.AccuracyRevision).ToArray();
        var topology = cells.Select(c => (c.RowIndex, c.ColumnIndex, c.RowSpan, c.ColumnSpan)).ToArray();
        var usage = new List<AccuracyUsage>();
        var evidence = new List<AccuracyCandidate>();
        var notices = new List<AccuracyResourceNotice>();
        var processed = new HashSet<string>(StringComparer.Ordinal);
        // A cell counts as unchanged only if the cell list has kept its length, the same object
        // still sits at that index, and its revision and row/column spans are all as captured.
        bool Unchanged(int i) => grid.Cells.Count == cells.Length && ReferenceEquals(grid.Cells[i], cells[i]) &&
            cells[i].AccuracyRevision == revisions[i] && (cells[i].RowIndex, cells[i].ColumnIndex, cells[i].RowSpan, cells[i].ColumnSpan) == topology[i];
        // Cells that no longer pass Unchanged keep their starting snapshot, so the report compares
        // only text this run could have produced.
        AccuracyCellSnapshot[] CurrentAfter() => cells.Select((c, i) => Unchanged(i) ? Snapshot(c, i) : before[i]).ToArray();
        // Notices are de-duplicated here, so repeated identical notices from several sheets show
        // up once in the report.
        AccuracyRunReport Report(string state) => AccuracyMetrics.Compare(before, CurrentAfter(), processed.Count, timer.Elapsed, usage, evidence, state) with
        { ResourceNotices = notices.Distinct().ToArray() };
        // Publishes a "running" report so the grid shows progress before the run ends.
        void Checkpoint() => grid.AccuracyReport = Report("running");
        // Writes a "cancelled" report before throwing, so a cancelled run still leaves its partial
        // usage and evidence on the grid.
        void Stop()
        {
            if (!token.IsCancellationRequested)
            {
                return;
            }

            grid.AccuracyReport = Report("cancelled");
            token.ThrowIfCancellationRequested();
        }
        // Cells a user has already reviewed are never given new candidates.
        bool Eligible(int index) => Unchanged(index) && !cells[index].IsReviewed;
        bool EligibleId(string id) => Eligible(int.Parse(id, System.Globalization.CultureInfo.InvariantCulture));
        AccuracyCrop[] targets;
        bool crossRequested;
        string status;
        // Sends eligible targets to one engine in montage sheets; primary marks the first engine,
        // which changes the usage label and how failures set status.
        async Task Dispatch(IOcrEngine initial, bool primary)
        {
            // The per-engine sheet limit is 24 for the local engine and 12 for the others; the
            // same number is passed to TryReserve as the page-scope limit.
            var limit = initial.Key == "local" ? 24 : 12;
            var count = 0;
            // Montage size is clamped to 128–2048 pixels whatever MaxImageSize the engine reports.
            foreach (var original in AccuracyMontage.Build(image, targets.Where(t => EligibleId(t.CellId)).ToArray(), Math.Clamp(initial.MaxImageSize, 128, 2048), 2))
            {
                using var sheet = original;
                Stop();
                // Sheets whose cells have all become ineligible while earlier sheets were awaited
                // are skipped without counting against the limit.
                if (!sheet.Slots.Any(s => EligibleId(s.CellId)))
                {
                    continue;
                }

                if (count >= limit)
                {
                    notices.Add(new AccuracyResourceNotice(initial.Key, "safety-limit"));
                    status = "partial";
                    return;
                }

                if (AccuracyExecutionScope.IsEngineDisabled(initial.Key))
                {
                    notices.Add(new AccuracyResourceNotice(initial.Key, "resource-disabled-after-failure"));
                    status = "partial";
                    return;
                }

                var selected = initial;
                var operation = Guid.NewGuid();
                var invoked = false;
                try
                {
                    // With cross-provider access, the engine is re-resolved for each sheet, and
                    // the run stops for this engine if the resolved one has a different key or is
                    // not ready.
                    if (access != null && crossRequested)
                    {
                        AccuracyEngineResolution resolution = await access.ResolveAsync(initial.Key, token);
                        Stop();
                        if (resolution.Engine == null || resolution.Engine.Key != initial.Key || !resolution.Engine.IsAvailable || !resolution.Engine.IsConfigured)
                        {
                            notices.Add(new AccuracyResourceNotice(initial.Key, resolution.Engine == null ? resolution.Reason : "resource-unavailable"));
                            status = "partial";
                            return;
                        }
                        selected = resolution.Engine;
                    }

                    // Eligibility is checked again after the await above, because cells may have
                    // changed while resolution was pending.
                    var activeIds = sheet.Slots.Where(s => EligibleId(s.CellId)).Select(s => s.CellId).ToHashSet(StringComparer.Ordinal);
                    if (activeIds.Count == 0)
                    {
                        continue;
                    }

                    // If only some slots are still eligible, a trimmed sheet is built and sent
                    // instead; it is disposed at the end of the iteration, and the full sheet by
                    // its own using.
                    using var refreshed = activeIds.Count == sheet.Slots.Count ? null : AccuracyMontage.RetainSlots(sheet, s => activeIds.Contains(s.CellId));
                    var dispatch = refreshed ?? sheet;
                    // This checks against the resolved engine's limit, which can be smaller than
                    // the size the montage was built with.
                    if (Math.Max(dispatch.Image.Width, dispatch.Image.Height) > selected.MaxImageSize)
                    {
                        notices.Add(new AccuracyResourceNotice(selected.Key, "resource-image-limit"));
                        status = "partial";
                        return;
                    }

                    BatchExecutionScheduler.ThrowIfDispatchStopped();
                    var encoded = dispatch.Image.ImEncode(".png");
                    // Only non-local engines have the 3 MiB (3,145,728 byte) cap on the encoded
                    // PNG.
                    if (selected.Key != "local" && encoded.Length > 3 * 1024 * 1024)
                    {
                        notices.Add(new AccuracyResourceNotice(selected.Key, "resource-byte-limit"));
                        status = "partial";
                        return;
                    }

                    if (!AccuracyPageScope.TryReserve(selected.Key, limit))
                    {
                        notices.Add(new AccuracyResourceNotice(selected.Key, "safety-limit"));
                        status = "partial";
                        return;
                    }

                    // Usage is recorded as Sent before the call, so a failure or cancellation
                    // during the call can mark this entry as unknown rather than losing it.
                    usage.Add(new AccuracyUsage(operation, selected.Key, primary ? "accuracy-montage" : "accuracy-cross-provider", AccuracyRequestState.Sent, selected.Key == "local"));
                    invoked = true;
                    count++;
                    Checkpoint();
                    var words = await selected.RecognizeWithBoxAsync(encoded, token);
                    usage[^1] = usage[^1] with { State = AccuracyRequestState.Succeeded };
                    Stop();
                    // Recognized words are assigned back to the slots they fall in, keyed by
                    // CellId.
                    var assigned = AccuracyMontage.Map(dispatch, words);
                    foreach (var slot in dispatch.Slots)
                    {
                        var id = int.Parse(slot.CellId, System.Globalization.CultureInfo.InvariantCulture);
                        // Slots count as processed as soon as a response covers them, even when
                        // the cell has since become ineligible or read as blank.
                        processed.Add(slot.CellId);
                        if (!Eligible(id))
                        {
                            continue;
                        }

                        var selectedWords = assigned[slot.CellId];
                        var text = ReadText(selectedWords);
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        // The minimum confidence is reported only when every word has a finite
                        // confidence in [0, 1]; one missing value drops confidence for the whole
                        // candidate.
                        var hasConfidence = selectedWords.All(ValidConfidence);
                        // Exact match with the starting text is agreement, an Equivalent match is
                        // a formatting difference only, and anything else needs human review.
                        var relation = text == before[id].Text ? "same-engine-agreement" : AccuracyTextComparison.Equivalent(text, before[id].Text) ? "format-only-evidence" : "needs-human-review";
                        var result = new AccuracyCandidate(slot.CellId, before[id].Text, text, relation, hasConfidence, hasConfidence ? selectedWords.Min(w => w.Confidence) : null, selected.Key)
                        {
                            FormattedText = CellTextFormatting.Format(text, textMode, selectedWords, !grid.RequiresStructureReview)
                        };
                        evidence.Add(result);
                        // A candidate that requires review is only replaced by another one that
                        // requires review, so a later agreeing result cannot hide an earlier
                        // disagreement.
                        if (cells[id].AccuracyCandidate?.IsReviewRequired != true || result.IsReviewRequired)
                        {
                            cells[id].AccuracyCandidate = result;
                        }
                    }

                    Checkpoint();
                }
                catch (OperationCanceledException)
                {
                    // Only a request that was sent but did not finish is marked cancelled; a
                    // succeeded entry keeps its state.
                    if (invoked && usage[^1].State != AccuracyRequestState.Succeeded)
                    {
                        usage[^1] = usage[^1] with { State = AccuracyRequestState.CancelledOrUnknown };
                    }
                    grid.AccuracyReport = Report("cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    if (invoked && usage[^1].State != AccuracyRequestState.Succeeded)
                    {
                        usage[^1] = usage[^1] with { State = AccuracyRequestState.FailedOrUnknown };
                    }
                    // Any other failure disables this engine for the rest of the execution scope
                    // and ends dispatch to it; existing cell text is kept.
                    notices.Add(new AccuracyResourceNotice(initial.Key, "supplement-failed-original-kept"));
                    status = primary ? "supplement-failed-original-kept" : "partial";
                    AccuracyExecutionScope.DisableEngine(initial.Key);
                    Checkpoint();
                    // Only a fatal engine error from the primary engine is rethrown; other
                    // failures end this engine's dispatch quietly.
                    if (primary && ex is OcrEngineException { IsFatal: true })
                    {
                        grid.AccuracyReport = Report(status);
                        throw;
                    }

                    return;
                }
            }
        }

        // These early exits run before any target is selected and return a report that shows no
        // changes, since every cell keeps its starting snapshot.
        if (LocalOnlyExecution.IsActive && engine.Key != "local")
        {
            return Report("resource-not-permitted");
        }

        if (!SupportsAdditionalRequests(engine.Key))
        {
            return Report("platform-budget-unchanged");
        }

        if (!engine.IsAvailable || !engine.IsConfigured)
        {
            return Report("resource-unavailable");
        }

        if (grid.RequiresStructureReview)
        {
            return Report("structure-needs-review");
        }

        var local = engine.Key == "local";
        // Secondary engines are skipped entirely in local-only mode.
        var requested = LocalOnlyExecution.IsActive ? [] : AccuracyProviders.SecondaryKeys(options, engine.Key).ToArray();
        crossRequested = requested.Length != 0;
        // allKeys holds the primary engine's provider followed by those of the requested engines,
        // de-duplicated, and is handed to the adjudicator.
        var allKeys = new[] { AccuracyProviders.Provider(engine.Key) }.Concat(requested.Select(AccuracyProviders.Provider)).Distinct().ToArray();
        targets = AccuracyTargetSelector.Select(image, cells, local).Select(t => t.Crop).ToArray();
        if (targets.Length == 0)
        {
            return Report("no-additional-targets");
        }

        // status starts as "complete" and is lowered by any limit, failure or skipped step along
        // the way.
        status = "complete";
        await Dispatch(engine, true);
        // If the primary engine failed, no secondary engine is tried.
        if (crossRequested && status != "supplement-failed-original-kept")
        {
            foreach (var key in requested)
            {
                Stop();
                // Once every target is ineligible, remaining secondary engines are not contacted.
                if (!targets.Any(t => EligibleId(t.CellId)))
                {
                    break;
                }

                if (access == null)
                {
                    notices.Add(new AccuracyResourceNotice(key, "resource-access-unavailable"));
                    status = "partial";
                    continue;
                }
                if (AccuracyExecutionScope.IsEngineDisabled(key))
                {
                    notices.Add(new AccuracyResourceNotice(key, "resource-disabled-after-failure"));
                    status = "partial";
                    continue;
                }

                try
                {
                    var resolution = await access.ResolveAsync(key, token);
                    Stop();
                    if (resolution.Engine == null || resolution.Engine.Key != key || !resolution.Engine.IsAvailable || !resolution.Engine.IsConfigured)
                    {
                        notices.Add(new AccuracyResourceNotice(key, resolution.Engine == null ? resolution.Reason : "resource-unavailable"));
                        status = "partial";
                        continue;
                    }
                    await Dispatch(resolution.Engine, false);
                }
                catch (OperationCanceledException)
                {
                    grid.AccuracyReport = Report("cancelled");
                    throw;
                }
                catch (Exception)
                {
                    // A failure while resolving or dispatching a secondary engine disables that
                    // key for the scope and moves on to the next key.
                    notices.Add(new AccuracyResourceNotice(key, "resource-access-unavailable"));
                    status = "partial";
                    AccuracyExecutionScope.DisableEngine(key);
                }
            }
        }

        // Line passes run only for a local primary engine and only when nothing so far lowered the
        // status.
        if (engine is LocalOcrEngine localEngine && status == "complete")
        {
            foreach (var target in targets)
            {
                Stop();
                // usage counts every request of this run, montage ones included, so for example 20
                // montage sheets leave room for 4 line requests.
                if (usage.Count >= 24)
                {
                    status = "safety-limit";
                    break;
                }

                var id = int.Parse(target.CellId, System.Globalization.CultureInfo.InvariantCulture);
                if (!Eligible(id))
                {
                    continue;
                }

                // Targets for which no line crop can be made are skipped without using budget.
                using var line = AccuracyLocalLineCrop.TryCreate(image, target.Source);
                if (line == null)
                {
                    continue;
                }

                var operation = Guid.NewGuid();
                var invoked = false;
                try
                {
                    BatchExecutionScheduler.ThrowIfDispatchStopped();
                    var encoded = line.ImEncode(".png");
                    // A failed reservation sets status to "safety-limit" itself, not "partial".
                    if (!AccuracyPageScope.TryReserve(engine.Key, 24))
                    {
                        status = "safety-limit";
                        break;
                    }

                    usage.Add(new AccuracyUsage(operation, engine.Key, "accuracy-local-line", AccuracyRequestState.Sent, true));
                    invoked = true;
                    Checkpoint();
                    var words = await localEngine.RecognizeLineAsync(encoded, token);
                    usage[^1] = usage[^1] with { State = AccuracyRequestState.Succeeded };
                    Stop();
                    // The cell may have been edited during the await, so eligibility is checked
                    // again before any candidate is stored.
                    if (!Eligible(id))
                    {
                        continue;
                    }

                    var text = ReadText(words);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    var hasConfidence = words.All(ValidConfidence);
                    var relation = text == before[id].Text ? "same-engine-agreement" : AccuracyTextComparison.Equivalent(text, before[id].Text) ? "format-only-evidence" : "needs-human-review";
                    var result = new AccuracyCandidate(target.CellId, before[id].Text, text, relation, hasConfidence, hasConfidence ? words.Min(w => w.Confidence) : null, engine.Key)
                    {
                        FormattedText = CellTextFormatting.Format(text, textMode, words, !grid.RequiresStructureReview)
                    };
                    evidence.Add(result);
                    // Unlike montage slots, a line target counts as processed only when it
                    // produced non-blank text.
                    processed.Add(target.CellId);
                    if (cells[id].AccuracyCandidate?.IsReviewRequired != true || result.IsReviewRequired)
                    {
                        cells[id].AccuracyCandidate = result;
                    }

                    Checkpoint();
                }
                catch (OperationCanceledException)
                {
                    if (invoked && usage[^1].State != AccuracyRequestState.Succeeded)
                    {
                        usage[^1] = usage[^1] with { State = AccuracyRequestState.CancelledOrUnknown };
                    }
                    grid.AccuracyReport = Report("cancelled");
                    throw;
                }
                catch (Exception)
                {
                    if (invoked && usage[^1].State != AccuracyRequestState.Succeeded)
                    {
                        usage[^1] = usage[^1] with { State = AccuracyRequestState.FailedOrUnknown };
                    }
                    // A line failure ends all remaining line passes but does not disable the
                    // engine.
                    status = "supplement-failed-original-kept";
                    break;
                }
            }
        }

        // Adjudication runs whenever secondary engines were requested, even if none of them
        // returned anything, and it weighs every candidate gathered for the cell so far.
        if (crossRequested)
        {
            foreach (var target in targets)
            {
                Stop();
                var id = int.Parse(target.CellId, System.Globalization.CultureInfo.InvariantCulture);
                if (!Eligible(id))
                {
                    continue;
                }

                var candidates = evidence.Where(e => e.CellId == target.CellId).ToArray();
                if (candidates.Length == 0)
                {
                    continue;
                }

                // The final candidate carries no confidence or engine key and always replaces the
                // cell's candidate, unlike the review-priority rule used per engine.
                var decision = AccuracyAdjudicator.Decide(before[id].Text, candidates, allKeys);
                // Formatted text falls back to the starting text when the decision keeps it,
                // otherwise to the first matching candidate's effective text, and otherwise to the
                // plain decision text.
                var final = new AccuracyCandidate(target.CellId, before[id].Text, decision.Text, decision.Code, false, null, null, decision.SupportingProviders, decision.NeedsReview)
                {
                    FormattedText = decision.Text == before[id].Text ? before[id].Text : candidates.FirstOrDefault(c => c.Candidate == decision.Text)?.EffectiveText ?? decision.Text
                };
                evidence.Add(final);
                cells[id].AccuracyCandidate = final;
                // Cross-engine verification is set only when the adjudicator allows it and the
                // grid has no content warnings.
                if (decision.CanVerifyOriginal && grid.ContentWarnings.Count == 0)
                {
                    cells[id].SetCrossEngineVerification(decision.SupportingProviders);
                }
            }
        }

        // Eligible targets that no response covered lower a "complete" status to "partial"; other
        // statuses are kept.
        if (targets.Any(t => EligibleId(t.CellId) && !processed.Contains(t.CellId)))
        {
            notices.Add(new AccuracyResourceNotice(engine.Key, "unprocessed-crops"));
            if (status == "complete") status = "partial";
        }

        // Any edited cell anywhere in the grid, not only targets, marks the run as affected by
        // source changes.
        if (Enumerable.Range(0, cells.Length).Any(i => !Unchanged(i)))
        {
            notices.Add(new AccuracyResourceNotice(engine.Key, "source-changed"));
            if (status == "complete") status = "partial";
        }

        return Report(status);
    }

    /// <summary>
    /// Accepts only confidences that are present, finite and within [0, 1].
    /// </summary>
    private static bool ValidConfidence(OcrWord word) => word.HasConfidence && double.IsFinite(word.Confidence) && word.Confidence >= 0 && word.Confidence <= 1;

    /// <summary>
    /// The id written here is what EligibleId and the int.Parse calls turn back into an index.
    /// </summary>
    private static AccuracyCellSnapshot Snapshot(TableCell cell, int index) => new(
        index.ToString(System.Globalization.CultureInfo.InvariantCulture), cell.Text, cell.NeedsReview, cell.IsReviewed);

    /// <summary>
    /// Words are grouped into lines, each line composed, and lines joined by newlines and trimmed;
    /// blank results are skipped by the callers.
    /// </summary>
    private static string ReadText(IReadOnlyList<OcrWord> words) =>
        string.Join("\n", OcrTextLines.Group(words).Select(OcrTextLines.Compose)).Trim();
}
