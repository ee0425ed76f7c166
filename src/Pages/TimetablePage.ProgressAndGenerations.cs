/*
 * Handles the end of a timetable generation run and the management of saved generations on the
 * timetable page. When a run is stopped, HandleStoppedGeneration kills the solver processes and
 * asks ResolveBestStageDirectory for the stage output directory whose placed-activity count is
 * closest to the best count reported live. It then loads that directory's cells and unplaced
 * report and hands them to ApplyAdoptedGeneration only if the user confirms in the report dialog.
 * During a run, ApplyLiveProgress keeps _lastLiveProgress, _bestPercentSeen and _lastImproveAt
 * current and feeds RecordProgressSample, which appends throttled points to _progressHistory for
 * the chart. The generations bar loads summaries from TimetableGenerationStore, mirrors the active
 * generation into _cells and rebuilds its badges; selecting, deleting or adopting a generation
 * writes to the store and then refreshes the page, and several handlers return early while _busy
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Handles a user stop: kills the solver, loads the best stage from disk, shows the report
        /// and adopts the stage only when the user confirms it in the report dialog.
        /// </summary>
        private void HandleStoppedGeneration(GenerationResult result)
        {
            // Stop all running FET processes before reading their output.
            FetRunnerService.KillAllFetProcesses();

            // Takes a clone of the progress carried by the result, falling back to a clone of the
            // last live snapshot seen during the run; the snapshot is null when neither exists.
            FetLiveProgress snapshot = result?.LiveProgress != null
                ? result.LiveProgress.Clone()
                : _lastLiveProgress != null
                  ? _lastLiveProgress.Clone()
                  : null;
            // The target is the larger of the current and highest placed counts, because the
            // current count can drop below the best one; for example current 410 and highest 432
            // give 432. The value -1 means no snapshot, which makes ResolveBestStageDirectory pick
            // the directory with the most placements instead.
            int preferredPlaced = snapshot != null
                ? Math.Max(snapshot.CurrentPlaced, snapshot.HighestPlaced)
                : -1;

            // Load the stage dir whose placed count is closest to the best placement reached.
            string path = ResolveBestStageDirectory(snapshot, preferredPlaced);
            // When no stage directory is found, the result's own directory is tried next, then the
            // one recorded in the snapshot.
            if (string.IsNullOrWhiteSpace(path) && result != null)
                path = result.ResultDirectory;
            if (string.IsNullOrWhiteSpace(path) && snapshot != null)
                path = snapshot.ResultDirectory;

            // Refresh snapshot from the chosen stage dir (workers overwrite root progress.html).
            if (!string.IsNullOrWhiteSpace(path) && snapshot != null)
            {
                // ReadSnapshot is given the existing snapshot as its base, and ResultDirectory is
                // then set to the chosen path so that later lookups start from that directory.
                snapshot = FetStatisticsService.ReadSnapshot(path, AppPaths.CurrentFet, snapshot);
                snapshot.ResultDirectory = path;
            }
            // Besides updating the labels, ApplyLiveProgress records a forced chart sample and
            // refreshes the time-since-improvement text.
            if (snapshot != null)
                ApplyLiveProgress(snapshot);

            List<TimetableCell> cells = null;
            string activeDir;
            // Loads the chosen directory with periods remapped. A missing path, a failed load or
            // an empty cell list falls through to the in-memory cells of the result, if it has
            // any.
            if (string.IsNullOrWhiteSpace(path)
                || !TimetableService.LoadFromFetOutput(path, AppPaths.CurrentFet, out cells, out activeDir, remapPeriods: true)
                || cells == null || cells.Count == 0)
            {
                if (result != null && result.Cells != null && result.Cells.Count > 0)
                {
                    cells = result.Cells;
                    // The path is replaced only when it is still empty, so a directory that failed
                    // to load keeps its place for the unplaced report below.
                    if (string.IsNullOrWhiteSpace(path))
                        path = result.ResultDirectory;
                }
            }

            // This flag only tells the dialog whether adoption is recommended: the snapshot must
            // pass its adopt threshold and cells must be loaded. The user's choice in the dialog
            // decides what actually happens.
            bool good = snapshot != null && snapshot.MeetsAdoptThreshold
                        && cells != null && cells.Count > 0;

            SetStatus(snapshot != null
                ? "تم إيقاف التوليد — إنجاز " + snapshot.CompletionPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : "تم إيقاف التوليد.", false);

            // The report is built from the directory alone, with no cells passed in.
            UnplacedReport unplaced = UnplacedLessonService.Build(AppPaths.CurrentFet, path, null, snapshot);
            // An empty unplaced list while the snapshot reports fewer placements than activities
            // means the directory does not match what FET reported. For example, 432 of 450 placed
            // with nothing listed as missing triggers this. The stage directory is then resolved
            // again, and both the report and the cells are rebuilt from it.
            if ((unplaced.Activities == null || unplaced.Activities.Count == 0) && preferredPlaced > 0 && snapshot != null
                && snapshot.TotalActivities > preferredPlaced)
            {
                // Re-verify the stage dir actually has the placements FET reported.
                string betterPath = ResolveBestStageDirectory(snapshot, preferredPlaced);
                if (!string.IsNullOrWhiteSpace(betterPath))
                {
                    path = betterPath;
                    unplaced = UnplacedLessonService.Build(AppPaths.CurrentFet, path, null, snapshot);
                    List<TimetableCell> better;
                    string betterDir;
                    if (TimetableService.LoadFromFetOutput(path, AppPaths.CurrentFet, out better, out betterDir, remapPeriods: true)
                        && better != null && better.Count > 0)
                    {
                        cells = better;
                        // The recommendation is recomputed here from the threshold alone, because
                        // fresh cells were just loaded from the new directory.
                        good = snapshot.MeetsAdoptThreshold;
                    }
                }
            }

            // Elapsed time since the last strict improvement, clamped so the dialog never receives
            // a negative duration.
            TimeSpan sinceImprove = _stopwatch.Elapsed - _lastImproveAt;
            if (sinceImprove < TimeSpan.Zero) sinceImprove = TimeSpan.Zero;

            // Adopt only when the user confirms in the report dialog.
            bool userAdopted = GenerationReportDialog.ShowReport(
                snapshot, good, unplaced, null, SnapshotHistory(), sinceImprove);

            // Adoption needs both the user's confirmation and loaded cells. A confirmation with no
            // cells shows a warning instead and leaves the current timetable untouched.
            if (userAdopted && cells != null && cells.Count > 0)
            {
                ApplyAdoptedGeneration(cells, path, snapshot);
            }
            else if (userAdopted)
            {
                ZensalixDialog.Show(
                    "تعذّر تحميل جدول أفضل مرحلة من القرص. أعد التوليد أو افتح «تفاصيل أفضل مرحلة» ثم أوقف بعد لقطة أحدث.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Unplaced list for the stop dialog / JSON — always from verified disk placements.</summary>
        private UnplacedReport BuildUnplacedForReport(FetLiveProgress live, List<TimetableCell> cells, string preferredDirectory)
        {
            // Uses the same target rule as HandleStoppedGeneration: the larger of current and
            // highest placed, or -1 when there is no snapshot.
            int preferredPlaced = live != null
                ? Math.Max(live.CurrentPlaced, live.HighestPlaced)
                : -1;
            string reportDir = preferredDirectory;
            // The preferred directory is used only if it exists. If it exists but its on-disk
            // count is more than 2 away from the target (for example 420 on disk against 432, a
            // gap of 12), a closer directory is searched for. A count of 0 keeps the preferred
            // directory.
            if (string.IsNullOrWhiteSpace(reportDir) || !Directory.Exists(reportDir))
                reportDir = ResolveBestStageDirectory(live, preferredPlaced);
            else if (preferredPlaced > 0)
            {
                int dirPlaced = FetStatisticsService.CountPlacedActivities(reportDir, AppPaths.CurrentFet);
                if (dirPlaced > 0 && Math.Abs(dirPlaced - preferredPlaced) > 2)
                {
                    string better = ResolveBestStageDirectory(live, preferredPlaced);
                    if (!string.IsNullOrWhiteSpace(better) && Directory.Exists(better))
                        reportDir = better;
                }
            }

            List<TimetableCell> effectiveCells = cells;
            // When no cells are given and no run is in progress, the cells currently shown on the
            // page are used. During a run the cells stay null and the report comes from the
            // directory only.
            if (effectiveCells == null && !_busy)
                effectiveCells = _cells;

            UnplacedReport report = UnplacedLessonService.Build(
                AppPaths.CurrentFet, reportDir, effectiveCells, live);

            // Same mismatch check as in HandleStoppedGeneration. The retry happens only when the
            // resolved directory differs from the one just used (compared case-insensitively),
            // which avoids building an identical report twice.
            if ((report.Activities == null || report.Activities.Count == 0) && preferredPlaced > 0
                && live != null && live.TotalActivities > preferredPlaced)
            {
                string betterDir = ResolveBestStageDirectory(live, preferredPlaced);
                if (!string.IsNullOrWhiteSpace(betterDir)
                    && !string.Equals(betterDir, reportDir, StringComparison.OrdinalIgnoreCase))
                {
                    report = UnplacedLessonService.Build(
                        AppPaths.CurrentFet, betterDir, null, live);
                }
            }

            return report;
        }

        private UnplacedReport BuildUnplaced(FetLiveProgress live, List<TimetableCell> cells)
        {
            // Uses the snapshot's own result directory as the preferred directory; a null snapshot
            // passes null, which sends BuildUnplacedForReport straight to
            // ResolveBestStageDirectory.
            return BuildUnplacedForReport(live, cells, live?.ResultDirectory);
        }

        /// <summary>
        /// Collects candidate stage directories (live result, last result, FET_Out and the newest
        /// race worker folders) and picks the one whose placed count is closest to <paramref name="preferredPlaced"/>.
        /// </summary>
        private string ResolveBestStageDirectory(FetLiveProgress live, int preferredPlaced)
        {
            // The pool can hold duplicates and null or blank entries, because FindBestStageDir
            // results are added as they come. Both are filtered out before scoring.
            var pool = new List<string>();
            if (live != null && !string.IsNullOrWhiteSpace(live.ResultDirectory))
                pool.Add(live.ResultDirectory);
            if (!string.IsNullOrWhiteSpace(_lastResultDirectory))
                pool.Add(_lastResultDirectory);

            // Always scan FET_Out.
            pool.Add(FetRunnerService.FindBestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet, preferredPlaced));

            // Errors while scanning the race folders are swallowed, so the candidates already
            // gathered are still scored.
            try
            {
                string raceRoot = Path.Combine(AppPaths.WorkDirectory, "race");
                if (Directory.Exists(raceRoot))
                {
                    // Worker slots (w*) of the three most recent race runs.
                    foreach (var run in new DirectoryInfo(raceRoot).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).Take(3))
                    {
                        foreach (var w in run.GetDirectories("w*"))
                        {
                            pool.Add(FetRunnerService.FindBestStageDir(w.FullName, AppPaths.CurrentFet, preferredPlaced));
                        }
                    }
                }
            }
            catch { /* ignore scan errors */ }

            // Pick the directory closest to the preferred placement; ties go to the higher count.
            string best = null;
            // Scoring example with a target of 432: candidates with 430, 435 and 432 placed give
            // gaps of 2, 3 and 0, so 432 wins. When 430 is seen before 434 (both gap 2), 434
            // replaces it because it is higher; in the reverse order 430 does not replace 434.
            // Each tie check counts the current best again from disk.
            int bestGap = int.MaxValue;
            foreach (var dir in pool.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Directories that no longer exist are skipped and never become the result.
                if (!Directory.Exists(dir))
                    continue;
                int n = FetStatisticsService.CountPlacedActivities(dir, AppPaths.CurrentFet);
                // Without a positive target, the directory with the highest placed count wins.
                if (preferredPlaced > 0)
                {
                    int gap = Math.Abs(n - preferredPlaced);
                    if (gap < bestGap || (gap == bestGap && n > FetStatisticsService.CountPlacedActivities(best ?? "", AppPaths.CurrentFet)))
                    {
                        bestGap = gap;
                        best = dir;
                    }
                }
                else if (best == null || n > FetStatisticsService.CountPlacedActivities(best, AppPaths.CurrentFet))
                    best = dir;
            }

            // Falls back to a fresh FET_Out search only when no candidate survived the filters; an
            // empty string is returned rather than null.
            if (!string.IsNullOrEmpty(best))
                return best;
            // Last resort: anything under FET_Out.
            return FetRunnerService.FindBestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet, preferredPlaced)
                   ?? string.Empty;
        }

        private List<GenerationProgressSample> SnapshotHistory()
        {
            // Returns a copy of the list, so the dialog receives a history that later samples do
            // not extend.
            return new List<GenerationProgressSample>(_progressHistory);
        }

        private void BestStageButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a snapshot there is no stage to describe, so only an information message is
            // shown.
            if (_lastLiveProgress == null)
            {
                ZensalixDialog.Info("لا توجد لقطة لأفضل مرحلة بعد.", "حصة");
                return;
            }
            var u = BuildUnplaced(_lastLiveProgress, null);
            TimeSpan gap = _stopwatch.Elapsed - _lastImproveAt;
            if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
            // Opens the report for viewing only: recommendation is false and the dialog's return
            // value is ignored, so nothing is ever adopted from here.
            GenerationReportDialog.ShowReport(_lastLiveProgress, false, u, "أفضل مرحلة", SnapshotHistory(), gap);
        }

        private void LiveDetailsLink_Click(object sender, RoutedEventArgs e)
        {
            // Flips the open state; the panel and link are null-checked before use, and the link
            // text is rebuilt to match the new state.
            _liveDetailsOpen = !_liveDetailsOpen;
            if (LiveDetailsPanel != null)
                LiveDetailsPanel.Visibility = _liveDetailsOpen ? Visibility.Visible : Visibility.Collapsed;
            if (LiveDetailsLink != null)
            {
                LiveDetailsLink.Inlines.Clear();
                LiveDetailsLink.Inlines.Add(new System.Windows.Documents.Run(
                    _liveDetailsOpen ? "إخفاء التفاصيل" : "إظهار التفاصيل"));
            }
        }

        /// <summary>Adopt an explicit snapshot (Stop dialog) without waiting for process-exit fallback.</summary>
        private void ApplyAdoptedGeneration(List<TimetableCell> cells, string resultDirectory, FetLiveProgress live)
        {
            // The adopted stage is stored as a one-entry generation batch with index 1 marked
            // active, and also saved as the current timetable.
            var entry = new TimetableGenerationInfo
            {
                Index = 1,
                Cells = cells,
                ResultDirectory = resultDirectory ?? string.Empty,
                SoftConflictsWeight = live != null ? live.SoftConflictsWeight : 0,
                SoftBrokenCount = live != null ? live.SoftBrokenCount : 0,
                SoftSatisfiedPercent = live != null ? live.CompletionPercent : 0,
                HardSatisfiedPercent = live != null ? live.CompletionPercent : 0,
                IsActive = true
            };
            var list = new List<TimetableGenerationInfo> { entry };
            TimetableGenerationStore.SaveBatch(list, 1);
            TimetableService.Save(cells);
            ActivationService.MarkTimetableGenerationUsed();

            // The fields are set before ResetManualEditState and CaptureBaselineFromCurrent so the
            // baseline is taken from the adopted cells. LoadGenerationsUi then reloads the
            // summaries and may replace _cells with CloneAll of the active generation's cells.
            _cells = cells;
            _lastInputFile = AppPaths.CurrentFet;
            _lastResultDirectory = resultDirectory;
            ResetManualEditState();
            CaptureBaselineFromCurrent();
            LoadGenerationsUi();
            RefreshEntities();
            UpdateEditButtons();

            // The missing count comes from the _unplacedReport field, not from the report built
            // when the run was stopped; it is 0 when that field is null.
            int m = _unplacedReport != null ? _unplacedReport.MissingActivities : 0;
            SetStatus("تم اعتماد أفضل مرحلة ("
                      + (live != null ? live.CompletionPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "")
                      + (m > 0 ? " — ناقص " + m + " حصة" : "") + ").",
                false);
            ZensalixDialog.Show(
                "تم اعتماد أفضل مرحلة." + (m > 0
                    ? Environment.NewLine + "الحصص غير المبرمجة: " + m + " — تظهر في جدول الفوج ويمكن إضافتها يدوياً."
                    : ""),
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ApplyLiveProgress(FetLiveProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            // A clone is stored as the last snapshot; HandleStoppedGeneration and the best-stage
            // button both read it later.
            _lastLiveProgress = progress.Clone();

            // Track last time the completion % strictly improved (drives the
            // "last improvement X ago" text).
            double pct = progress.CompletionPercent;
            // Improvement needs a margin of more than 0.05 points, so small jitter does not reset
            // the timer. For example, with 80.0 as the best seen, 80.04 is ignored and 80.1
            // counts.
            if (pct > _bestPercentSeen + 0.05)
            {
                _bestPercentSeen = pct;
                _lastImproveAt = _stopwatch.Elapsed;
            }

            // The sample is forced, so every progress update is recorded even when the page is not
            // busy, bypassing the throttles in RecordProgressSample.
            RecordProgressSample(true);
            UpdateLastImproveText();

            if (LivePercentText != null)
            {
                LivePercentText.Text = progress.CompletionPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
            }
            if (GenerationProgress != null)
            {
                // The bar becomes determinate only once the total is known and some progress
                // exists. Its value is clamped to the range 0 to 100.
                if (progress.TotalActivities > 0 && progress.CompletionPercent > 0)
                {
                    GenerationProgress.IsIndeterminate = false;
                    GenerationProgress.Value = Math.Max(0, Math.Min(100, progress.CompletionPercent));
                }
                else
                    GenerationProgress.IsIndeterminate = true;
            }
            if (ProgressDetailText != null)
            {
                ProgressDetailText.Text = UserTextFilter.Sanitize(FetStatisticsService.FormatLiveStatus(progress));
            }
            if (LiveStatsText != null)
            {
                // Shows the larger of the current and highest placed counts; the worker suffix is
                // added only when WorkerIndex is above 0.
                int shown = Math.Max(progress.CurrentPlaced, progress.HighestPlaced);
                LiveStatsText.Text = progress.TotalActivities > 0
                    ? "أفضل مرحلة: " + shown + " حصة من " + progress.TotalActivities + (progress.WorkerIndex > 0 ? "  —  العامل " + progress.WorkerIndex : "")
                    : (string.IsNullOrWhiteSpace(progress.StatusLine) ? "" : progress.StatusLine);
            }
            if (LiveConflictsText != null)
            {
                LiveConflictsText.Text = FetStatisticsService.FormatLiveConflicts(progress, 3);
            }
            if (LiveTipsText != null)
            {
                LiveTipsText.Text = FetStatisticsService.FormatLiveTips(progress, 2);
            }
            if (StatusText != null)
            {
                StatusText.Text = UserTextFilter.Sanitize(FetStatisticsService.FormatLiveStatus(progress));
            }
        }

        private void RecordProgressSample(bool force)
        {
            // Unforced calls do nothing while no generation is running.
            if (!_busy && !force)
            {
                return;
            }

            double pct = _lastLiveProgress != null ? _lastLiveProgress.CompletionPercent : 0;
            double sec = _stopwatch.Elapsed.TotalSeconds;

            // Unforced samples closer than 0.85 s to the previous one are dropped, and so are flat
            // ones (no more than 0.04 points better) closer than 2.4 s. For example, with the
            // previous sample at 10.0 s and 50%: a sample at 10.5 s is dropped; one at 11.0 s with
            // 50.02% is dropped; one at 11.0 s with 50.1% is added; one at 12.5 s with 50% is
            // added.
            if (_progressHistory.Count > 0)
            {
                var prev = _progressHistory[_progressHistory.Count - 1];
                if (!force && sec - prev.Seconds < 0.85) return; // at most ~1 point/sec
                bool improved = pct > prev.Percent + 0.04;
                if (!force && !improved && sec - prev.Seconds < 2.4)
                    return; // throttle plateaus so the chart stays readable
            }

            _progressHistory.Add(new GenerationProgressSample { Seconds = sec, Percent = pct });

            // Bound memory across very long runs (chart stays performant).
            if (_progressHistory.Count > 500)
            {
                // Keeps only the 500 newest samples by removing the oldest ones from the front.
                _progressHistory.RemoveRange(0, _progressHistory.Count - 500);
            }

            if (GenerationChartCanvas != null)
            {
                // When the canvas has no usable width yet, rendering is queued at Loaded priority
                // so it runs once layout has sized the canvas.
                if (GenerationChartCanvas.ActualWidth > 10)
                {
                    GenerationProgressChart.Render(GenerationChartCanvas, _progressHistory);
                }
                else
                {
                    GenerationChartCanvas.Dispatcher.BeginInvoke((Action)(() =>
                        GenerationProgressChart.Render(GenerationChartCanvas, _progressHistory)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        private void UpdateLastImproveText()
        {
            if (LastImproveText == null) return;
            var since = _stopwatch.Elapsed - _lastImproveAt;
            if (since < TimeSpan.Zero) since = TimeSpan.Zero;
            // Shows a placeholder until the first sample exists.
            LastImproveText.Text = _progressHistory.Count == 0
                ? "آخر تحسّن: —"
                : "المدة منذ آخر تحسّن في النسبة: " + FormatElapsed(since);
        }

        /// <summary>
        /// Redraws the chart from the stored history whenever the canvas is resized.
        /// </summary>
        private void GenerationChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GenerationProgressChart.Render(GenerationChartCanvas, _progressHistory);
        }

        private void ClearTimetableButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            // There is something to delete if there are in-memory cells, any stored timetable or
            // any loaded generation.
            bool hasData = (_cells != null && _cells.Count > 0)
                           || ReferentialIntegrity.HasAnyTimetable()
                           || (_generations != null && _generations.Count > 0);
            if (!hasData)
            {
                ZensalixDialog.Show("لا توجد جداول توقيت لحذفها.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var result = ZensalixDialog.Show(
                "سيتم حذف جميع جداول التوقيت المحفوظة والتوليدات المرتبطة.\n"
                + "لن يُمس إسناد الأساتذة.\n\nمتابعة؟",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The store is cleared first. If ClearAll throws, none of the in-memory fields are
                // reset and only the error is shown.
                TimetableService.ClearAll();
                _cells = new List<TimetableCell>();
                _baselineCells = new List<TimetableCell>();
                _generations = new List<TimetableGenerationInfo>();
                _selectedGenerationIndex = 0;
                ResetManualEditState();
                ClearCellSelection();
                LoadGenerationsUi();
                RefreshEntities();
                UpdateEditButtons();
                SetStatus("تم حذف جميع جداول التوقيت.", false);
                ZensalixDialog.Show("تم حذف جميع جداول التوقيت.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ZensalixDialog.Show("تعذّر حذف الجداول:\n" + ex.Message, "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("فشل حذف الجداول.", true);
            }
        }

        private void ReloadSavedTimetable()
        {
            try
            {
                // A null result from Load is treated as an empty timetable.
                _cells = TimetableService.Load() ?? new List<TimetableCell>();
                ResetManualEditState();
                // The baseline is captured only when none exists yet, so an earlier baseline is
                // kept.
                if (_baselineCells.Count == 0 && _cells.Count > 0)
                    CaptureBaselineFromCurrent();
                RefreshEntities();
                UpdateEditButtons();
                string s = _cells.Count == 0
                    ? "لا توجد نتائج محفوظة بعد."
                    : "تم تحميل " + _cells.Count + " حصة مبرمجة.";
                SetStatus(s, false);
            }
            catch (Exception ex)
            {
                // On failure the page falls back to an empty cell list, so the grid shows nothing
                // rather than stale data.
                _cells = new List<TimetableCell>();
                RefreshEntities();
                SetStatus("تعذر تحميل الجداول: " + ex.Message, true);
            }
        }

        private void LoadGenerationsUi()
        {
            // A null summary list from the store is treated as empty; with no generations the bar
            // is hidden and the selection is reset to 0.
            _generations = TimetableGenerationStore.LoadSummaries() ?? new List<TimetableGenerationInfo>();
            if (_generations.Count == 0)
            {
                GenerationsBar.Visibility = Visibility.Collapsed;
                GenerationsBadgesPanel.Children.Clear();
                GenerationStatsText.Text = string.Empty;
                _selectedGenerationIndex = 0;
                return;
            }

            // The active generation is used, or the first one when none is flagged. Its cells are
            // loaded from the store when missing and kept on the summary object.
            var active = _generations.FirstOrDefault(g => g.IsActive) ?? _generations[0];
            _selectedGenerationIndex = active.Index;
            if (active.Cells == null || active.Cells.Count == 0)
                active.Cells = TimetableGenerationStore.LoadGenerationCells(active.Index);
            if (active.Cells != null && active.Cells.Count > 0)
            {
                _cells = TimetableEditService.CloneAll(active.Cells);
                ResetManualEditState();
                // The baseline is captured only when empty, which is why DeleteGeneration clears
                // it before calling this method.
                if (_baselineCells.Count == 0)
                    CaptureBaselineFromCurrent();
            }
            if (!string.IsNullOrWhiteSpace(active.ResultDirectory))
                _lastResultDirectory = active.ResultDirectory;

            // With a single generation the bar stays hidden, but the edit buttons and entity lists
            // are still refreshed for the loaded cells.
            if (_generations.Count <= 1)
            {
                GenerationsBar.Visibility = Visibility.Collapsed;
                GenerationsBadgesPanel.Children.Clear();
                GenerationStatsText.Text = string.Empty;
                UpdateEditButtons();
                RefreshEntities();
                return;
            }

            GenerationsBar.Visibility = Visibility.Visible;
            RebuildGenerationBadges();
            UpdateGenerationStatsText();
            UpdateEditButtons();
            RefreshEntities();
        }

        private void RebuildGenerationBadges()
        {
            GenerationsBadgesPanel.Children.Clear();
            // Badges are ordered by index. Each badge's Tag holds its index, which
            // GenerationBadge_Click reads back.
            foreach (var gen in _generations.OrderBy(g => g.Index))
            {
                bool selected = gen.Index == _selectedGenerationIndex;
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 7, 14, 7),
                    Margin = new Thickness(0, 0, 8, 4),
                    Cursor = Cursors.Hand,
                    Tag = gen.Index,
                    BorderThickness = new Thickness(selected ? 0 : 1),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                    Background = selected
                        ? (Brush)new LinearGradientBrush(
                            Color.FromRgb(0x2F, 0x6F, 0xED),
                            Color.FromRgb(0x0E, 0xA5, 0xE9),
                            new Point(0, 0), new Point(1, 1))
                        : new SolidColorBrush(Colors.White)
                };
                badge.ToolTip = "صلبة " + gen.HardSatisfiedPercent.ToString("0.#") + "% · لينة "
                                + gen.SoftSatisfiedPercent.ToString("0.#") + "% · تعارضات "
                                + gen.SoftConflictsWeight.ToString("0.##");
                if (selected)
                {
                    badge.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 12,
                        ShadowDepth = 1,
                        Opacity = 0.25,
                        Color = Color.FromRgb(0x2F, 0x6F, 0xED)
                    };
                }
                var num = new TextBlock
                {
                    Text = gen.Index.ToString(),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badge.Child = num;
                badge.MouseLeftButtonUp += GenerationBadge_Click;
                GenerationsBadgesPanel.Children.Add(badge);
            }
        }

        private void GenerationBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            // Ignores senders that are not a Border or that carry no Tag.
            if (!(sender is Border badge) || badge.Tag == null)
            {
                return;
            }
            int idx = Convert.ToInt32(badge.Tag);
            SelectGeneration(idx);
        }

        private void SelectGeneration(int index)
        {
            // An unknown index is ignored without changing any state.
            var gen = _generations.FirstOrDefault(g => g.Index == index);
            if (gen == null)
                return;

            _selectedGenerationIndex = index;
            // The IsActive flags are updated in memory first; the store is told afterwards through
            // SetActive.
            foreach (var g in _generations)
                g.IsActive = g.Index == index;

            if (gen.Cells == null || gen.Cells.Count == 0)
                gen.Cells = TimetableGenerationStore.LoadGenerationCells(gen.Index);
            // Null cells are treated as empty. Unlike LoadGenerationsUi, the baseline is always
            // recaptured from the newly shown generation.
            _cells = TimetableEditService.CloneAll(gen.Cells ?? new List<TimetableCell>());
            ResetManualEditState();
            CaptureBaselineFromCurrent();

            TimetableGenerationStore.SetActive(index);
            RebuildGenerationBadges();
            UpdateGenerationStatsText();
            UpdateEditButtons();
            RefreshEntities();
            SetStatus("عرض التوليد " + index + " — " + _cells.Count + " حصة.", false);
        }

        private void UpdateGenerationStatsText()
        {
            var gen = _generations.FirstOrDefault(g => g.Index == _selectedGenerationIndex);
            if (gen == null)
            {
                GenerationStatsText.Text = string.Empty;
                return;
            }
            GenerationStatsText.Text = "التوليد " + gen.Index
                                      + "  ·  رضا الصلبة: " + gen.HardSatisfiedPercent.ToString("0.##") + "%"
                                      + "  ·  رضا اللينة: " + gen.SoftSatisfiedPercent.ToString("0.##") + "%"
                                      + "  ·  تعارضات لينة: " + gen.SoftConflictsWeight.ToString("0.##")
                                      + " (" + gen.SoftBrokenCount + " مكسورة)";
        }

        private void DeleteGeneration_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            // An index of 0 means no generation is selected, which LoadGenerationsUi sets when the
            // store is empty.
            if (_selectedGenerationIndex <= 0)
            {
                return;
            }
            // The only remaining generation cannot be deleted.
            if (_generations.Count <= 1)
            {
                ZensalixDialog.Warning("لا يمكن حذف التوليد الوحيد. ولّد جداول جديدة أولاً.", "حصة");
                return;
            }
            if (!ZensalixDialog.Confirm("هل تريد حذف التوليد رقم " + _selectedGenerationIndex + "؟", "تأكيد الحذف"))
            {
                return;
            }
            if (!TimetableGenerationStore.Delete(_selectedGenerationIndex, out string err))
            {
                ZensalixDialog.Warning(string.IsNullOrWhiteSpace(err) ? "تعذر حذف التوليد." : err, "حصة");
                return;
            }
            // Reloading picks a new active generation and selected index after the delete. The
            // deleted generation's baseline is dropped, so the one now shown is captured instead.
            _baselineCells = new List<TimetableCell>();
            LoadGenerationsUi();
            RefreshEntities();
            SetStatus("تم حذف التوليد.", false);
        }

        private void AdoptGeneration_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            if (_selectedGenerationIndex <= 0)
            {
                return;
            }
            if (_generations.Count <= 1)
            {
                ZensalixDialog.Info("هذا هو التوليد الوحيد المعتمد حالياً.", "حصة");
                return;
            }
            if (!ZensalixDialog.Confirm(
                    "اعتماد التوليد رقم " + _selectedGenerationIndex + " ومسح كل التوليدات الأخرى؟",
                    "تأكيد الاعتماد"))
            {
                return;
            }
            // On success the page is reloaded from the store; on failure the store's error text is
            // shown, or a generic message when the error is blank.
            if (!TimetableGenerationStore.Adopt(_selectedGenerationIndex, out string err))
            {
                ZensalixDialog.Warning(string.IsNullOrWhiteSpace(err) ? "تعذر اعتماد التوليد." : err, "حصة");
                return;
            }
            ResetManualEditState();
            LoadGenerationsUi();
            RefreshEntities();
            ZensalixDialog.Info("تم اعتماد التوليد ومسح الباقي.", "حصة");
            SetStatus("تم اعتماد التوليد " + _selectedGenerationIndex + ".", false);
        }

        private void ViewCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EntityLabel == null) return;
            // Without activation only the group view is allowed, and any other choice is reset to
            // the first item.
            if (!ActivationService.IsActivated() && CurrentKind != TimetableKind.Group)
            {
                ViewCombo.SelectedIndex = 0;
                return;
            }
            EntityLabel.Text = CurrentKind == TimetableKind.Teacher ? "الأستاذ"
                              : (CurrentKind == TimetableKind.Room ? "القاعة" : "الفوج");
            if (PrevEntityButton != null)
            {
                PrevEntityButton.ToolTip = CurrentKind == TimetableKind.Teacher ? "الأستاذ السابق"
                                           : (CurrentKind == TimetableKind.Room ? "القاعة السابقة" : "الفوج السابق");
            }
            if (NextEntityButton != null)
            {
                NextEntityButton.ToolTip = CurrentKind == TimetableKind.Teacher ? "الأستاذ التالي"
                                           : (CurrentKind == TimetableKind.Room ? "القاعة التالية" : "الفوج التالي");
            }
            RefreshEntities();
        }

        private void EntityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEntityNavButtons();
            // While refreshes are suppressed the navigation buttons still update, but the grid is
            // not redrawn.
            if (_suppressEntityRefresh) return;
            // Also refresh when the page is no longer "loaded" (e.g. user navigated away
            // mid-generation and came back).
            if (_pageLoaded || IsInitialized) RefreshGrid();
        }

        private void PrevEntityButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves the entity selection back by one.
            StepEntity(-1);
        }
    }
}
