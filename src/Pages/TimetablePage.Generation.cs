/*
 * Builds timetables from the school data in three ways: repeated local solver runs that keep the
 * best result, a parallel race that keeps the first success, and repeated runs on a remote VPS.
 * Every path first exports the data to AppPaths.CurrentFet, then counts its constraints, and only
 * then starts solving, because each later step reads that same file. Finished runs are loaded into
 * TimetableCell lists and saved through TimetableGenerationStore and TimetableService, and a
 * summary is built from FetRunStatistics. The local paths send cancellation to ToCancelledResult,
 * which returns the best finished or partial timetable. That method falls back on the page's
 * _lastLiveProgress and _roomAssignMode fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Shows the count dialog and returns its Count only when the user confirms; a false or
        /// null ShowDialog result gives 0.
        /// </summary>
        private int AskGenerationCount(GenerateCountDialog.Mode mode, int defaultCount)
        {
            var dlg = new GenerateCountDialog(mode, defaultCount);

            // MainWindow can be null or not yet shown during startup or shutdown, and WPF refuses
            // an Owner window that has never been shown, so the owner is set only when the window
            // is loaded and visible.
            Window main = Application.Current?.MainWindow;
            if (main != null && main.IsLoaded && main.IsVisible)
            {
                dlg.Owner = main;

                try
                {
                    // PointToScreen throws when the window has no presentation source; the catch
                    // falls back to centering on the owner. Otherwise the dialog covers the main
                    // window, with a floor of 360x260, so a 300-pixel-wide main window gives a
                    // 360-pixel dialog.
                    var topLeft = main.PointToScreen(new Point(0, 0));
                    dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                    dlg.Left = topLeft.X;
                    dlg.Top = topLeft.Y;
                    dlg.Width = Math.Max(360, main.ActualWidth);
                    dlg.Height = Math.Max(260, main.ActualHeight);
                }
                catch
                {
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the dialog closes.
            bool? ok = dlg.ShowDialog();
            return ok == true ? dlg.Count : 0;
        }

        private GenerationResult GenerateTimetable(
            IProgress<string> progress,
            IProgress<FetLiveProgress> liveProgress,
            int timetableCount,
            CancellationToken cancellationToken)
        {
            // A cancel before any work returns the page's last known live progress, with no cells
            // and no directory.
            if (cancellationToken.IsCancellationRequested)
                return GenerationResult.CreateCancelled(_lastLiveProgress, null, null);

            progress.Report("تصدير بيانات المدرسة...");
            string exportError;
            // The export writes the data file that CountConstraints and every solver run then
            // read, so it has to succeed first; on failure the export's error message is returned
            // unchanged.
            if (!FetExportService.Generate(AppPaths.CurrentFet, out exportError, _roomAssignMode))
                return GenerationResult.Failed(exportError);

            if (cancellationToken.IsCancellationRequested)
                return GenerationResult.CreateCancelled(_lastLiveProgress, null, null);

            int softCount;
            int hardCount;
            // Constraint totals are counted once and passed to every Collect call so all runs are
            // measured against the same totals.
            FetStatisticsService.CountConstraints(AppPaths.CurrentFet, out softCount, out hardCount);

            // Clamps the requested count to 1..20: 0 becomes 1, 35 becomes 20, 5 stays 5.
            int runs = Math.Max(1, Math.Min(20, timetableCount));
            var allStats = new List<FetRunStatistics>();
            var successful = new List<TimetableGenerationInfo>();
            FetRunResult lastRun = null;

            for (int i = 1; i <= runs; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return ToCancelledResult(lastRun, successful);

                if (i > 1)
                {
                    // Pauses about 900 ms between runs in nine 100 ms slices, checking
                    // cancellation in each slice so a stop waits at most about 100 ms.
                    for (int w = 0; w < 900; w += 100)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return ToCancelledResult(lastRun, successful);
                        System.Threading.Thread.Sleep(100);
                    }
                }

                progress.Report("توليد الجدول — جدول " + i + " من " + runs + "...");

                // The seed comes from the run number, so each run in the batch gets a different
                // seed.
                var seed = FetRandomSeed.Create(i);
                FetRunResult run = FetRunnerService.Run(AppPaths.CurrentFet, 0, cancellationToken, null, seed, i, liveProgress);
                lastRun = run;

                // A cancelled run ends the whole batch at once; timetables already collected are
                // handed to ToCancelledResult so a finished one can still be returned.
                if (run.Cancelled || cancellationToken.IsCancellationRequested)
                    return ToCancelledResult(run, successful);

                FetRunStatistics stats = FetStatisticsService.Collect(
                    run.ResultDirectory,
                    AppPaths.CurrentFet,
                    run.Success,
                    run.Message,
                    i,
                    softCount,
                    hardCount);

                // Statistics are kept for failed runs too, so the multi-run summary reports every
                // attempt.
                run.Statistics = stats;
                allStats.Add(stats);

                if (!run.Success)
                    continue;

                progress.Report("قراءة نتائج الجدول " + i + " من " + runs + (_roomAssignMode == RoomAssignMode.Program ? " وتعيين قاعات الأفواج المتنقلة..." : "..."));
                List<TimetableCell> cells;
                string loadError;
                // A run the solver reports as successful is still counted as failed when its
                // output cannot be loaded; its stats are changed so the summary and the fallback
                // error message reflect the load error.
                if (!TimetableService.LoadFromFetOutput(run.ResultDirectory, AppPaths.CurrentFet, out cells, out loadError, true))
                {
                    stats.Success = false;
                    stats.Message = loadError;
                    continue;
                }

                // Index is the position among successful runs, not the run number: if run 2 fails,
                // run 3 gets Index 2.
                successful.Add(new TimetableGenerationInfo
                {
                    Index = successful.Count + 1,
                    Cells = cells,
                    ResultDirectory = run.ResultDirectory ?? string.Empty,
                    SoftConflictsWeight = stats.SoftConflictsWeight,
                    SoftBrokenCount = stats.SoftBrokenCount,
                    SoftSatisfiedPercent = stats.SoftSatisfiedPercent,
                    HardSatisfiedPercent = stats.HardSatisfiedPercent
                });
            }

            if (cancellationToken.IsCancellationRequested)
                return ToCancelledResult(lastRun, successful);

            if (successful.Count == 0)
            {
                // When nothing succeeded, the message of the last attempt that has one is shown,
                // or a generic message if no attempt has one.
                FetRunStatistics last = allStats.LastOrDefault(r => r != null && !string.IsNullOrWhiteSpace(r.Message));
                return GenerationResult.Failed(last != null ? last.Message : "فشل توليد كل المحاولات.");
            }

            for (int i = 0; i < successful.Count; i++)
                successful[i].Index = i + 1;

            // The best timetable has the lowest soft-conflict weight, with ties broken by fewer
            // broken soft constraints; OrderBy is stable, so the earliest run wins a full tie.
            // Example: (3.5, 1), (2.0, 6), (2.0, 4) picks the third.
            TimetableGenerationInfo best = successful
                .OrderBy(g => g.SoftConflictsWeight)
                .ThenBy(g => g.SoftBrokenCount)
                .First();

            // Only the best entry is marked active, matching the active index passed to SaveBatch.
            foreach (var gen in successful)
                gen.IsActive = gen.Index == best.Index;

            progress.Report("حفظ التوليدات وتجهيز العرض...");
            // Saves the whole batch first, then writes the best cells as the current timetable.
            TimetableGenerationStore.SaveBatch(successful, best.Index);
            TimetableService.Save(best.Cells);

            WorkCleanupService.AutoPrune();

            // Finds the statistics that belong to the best timetable by matching its weight within
            // 0.0001 and its broken count, because the float weights are not compared exactly.
            // When two runs share these numbers, the first one is used. If none matches, the first
            // successful run's stats are used.
            FetRunStatistics act = allStats.FirstOrDefault(r =>
                r != null && r.Success &&
                Math.Abs(r.SoftConflictsWeight - best.SoftConflictsWeight) < 0.0001 &&
                r.SoftBrokenCount == best.SoftBrokenCount);
            if (act == null)
                act = allStats.FirstOrDefault(r => r != null && r.Success);

            string summaryText = FetStatisticsService.BuildMultiRunSummary(allStats, act);
            return GenerationResult.Completed(best.Cells, best.ResultDirectory,
                "تم حفظ " + successful.Count + " توليداً.", summaryText);
        }

        private GenerationResult GenerateTimetableRace(
            IProgress<string> progress,
            IProgress<FetLiveProgress> liveProgress,
            CancellationToken cancellationToken,
            bool continuePrevious = false,
            int requestedWorkers = 0)
        {
            // Zero or a negative request means 4 workers; the result is then capped at 20.
            int workers = requestedWorkers > 0 ? requestedWorkers : 4;
            if (workers < 1) workers = 1;
            if (workers > 20) workers = 20;

            if (cancellationToken.IsCancellationRequested)
                return GenerationResult.CreateCancelled(_lastLiveProgress, null, null);

            progress.Report("تصدير بيانات المدرسة...");
            string exportError;
            if (!FetExportService.Generate(AppPaths.CurrentFet, out exportError, _roomAssignMode))
                return GenerationResult.Failed(exportError);

            if (cancellationToken.IsCancellationRequested)
                return GenerationResult.CreateCancelled(_lastLiveProgress, null, null);

            int softCount;
            int hardCount;
            FetStatisticsService.CountConstraints(AppPaths.CurrentFet, out softCount, out hardCount);

            // The work directories must exist before the race folder is created under
            // WorkDirectory.
            AppPaths.EnsureWorkDirectories();

            progress.Report("حذف توليدات race السابقة غير المستخدمة...");
            // Stops leftover solver processes and clears earlier race folders before starting, so
            // old output cannot be confused with this race's output.
            FetRunnerService.KillAllFetProcesses();
            WorkCleanupService.ClearAllRaceFolders(null);

            // Each race gets a timestamped folder, and each worker writes to its own subfolder,
            // w01 to w20.
            string raceRoot = Path.Combine(AppPaths.WorkDirectory,
                "race", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(raceRoot);

            progress.Report((continuePrevious ? "إكمال " : "تشغيل ") + workers + " توليدات متوازية ببذور جديدة...");

            object bestGate = new object();
            // When continuing, the merged progress starts from the previous run's progress so the
            // figures shown do not drop back; otherwise it starts fresh.
            FetLiveProgress bestLive = continuePrevious && _lastLiveProgress != null
                ? _lastLiveProgress.Clone()
                : FetStatisticsService.CreateInitial(AppPaths.CurrentFet, 0);

            // Workers report from different threads, so the shared best progress is merged and
            // cloned under a lock. The clone is then reported outside the lock, so listeners never
            // see an object that is still being changed.
            var liveAdapter = new Progress<FetLiveProgress>(p =>
            {
                if (p == null) return;
                FetLiveProgress snapshot;
                lock (bestGate)
                {
                    bestLive.MergeBetter(p);
                    snapshot = bestLive.Clone();
                }
                liveProgress?.Report(snapshot);
            });

            // The linked source lets the race stop the other workers when one wins, without
            // cancelling the caller's token; a cancel from the caller still reaches every worker.
            using (var raceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                CancellationToken linkedToken = raceCts.Token;
                var tasks = new Task<FetRunResult>[workers];
                for (int i = 0; i < workers; i++)
                {
                    // Copies the loop index so each closure keeps its own worker number; a C#
                    // for-loop variable is shared across iterations.
                    int workerIndex = i + 1;
                    string outputDir = Path.Combine(raceRoot, "w" + workerIndex.ToString("00"));
                    var seed = FetRandomSeed.Create(workerIndex);
                    // CancellationToken.None makes sure each delegate runs and returns a
                    // FetRunResult instead of the task ending up Canceled; the delegate checks the
                    // linked token itself.
                    tasks[i] = Task.Run(() =>
                    {
                        if (linkedToken.IsCancellationRequested)
                            return new FetRunResult { Cancelled = true, WorkerIndex = workerIndex };
                        return FetRunnerService.Run(
                            AppPaths.CurrentFet,
                            0,
                            linkedToken,
                            outputDir,
                            seed,
                            workerIndex,
                            liveAdapter);
                    }, CancellationToken.None);
                }

                var pending = new List<Task<FetRunResult>>(tasks);
                FetRunResult winner = null;
                var failures = new List<string>();

                // Handles workers in the order they finish and stops at the first success. Because
                // WaitAny takes no token, a cancel from the caller is noticed only after some
                // worker finishes.
                while (pending.Count > 0 && winner == null)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // waitSet is a copy of pending in the same order, so the index WaitAny returns
                    // points to the same task in pending.
                    var waitSet = pending.ToArray();
                    int idx = Task.WaitAny(waitSet);
                    Task<FetRunResult> done = pending[idx];
                    pending.RemoveAt(idx);

                    FetRunResult res = null;
                    // Result rethrows a worker's exception wrapped in AggregateException;
                    // cancellations are skipped quietly and other errors are kept as failure
                    // messages.
                    try { res = done.Result; }
                    catch (AggregateException ae)
                    {
                        if (ae.InnerExceptions.Any(ex => ex is OperationCanceledException))
                            continue;
                        failures.Add(ae.InnerException != null ? ae.InnerException.Message : ae.Message);
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        continue;
                    }

                    if (res == null || res.Cancelled)
                        continue;

                    if (!res.Success)
                    {
                        if (!string.IsNullOrWhiteSpace(res.Message))
                            failures.Add("عامل " + res.WorkerIndex + ": " + res.Message);
                        progress.Report("العامل " + res.WorkerIndex + " لم ينجح — انتظار الباقي...");
                        continue;
                    }

                    // The first successful worker wins; cancelling the linked source tells every
                    // other worker to stop.
                    winner = res;
                    progress.Report("نجاح العامل " + res.WorkerIndex + " — إيقاف الباقي...");
                    try { raceCts.Cancel(); }
                    catch { }
                    break;
                }

                // On a caller cancel with no winner, the linked source is cancelled too, so all
                // workers stop before the wait below.
                if (winner == null && cancellationToken.IsCancellationRequested)
                {
                    try { raceCts.Cancel(); }
                    catch { }
                }

                try
                {
                    // Waits for every worker so no solver is still writing under raceRoot when
                    // results are read or folders are deleted; faults were already handled in the
                    // loop.
                    Task.WaitAll(tasks);
                }
                catch (AggregateException) { }

                if (winner == null)
                {
                    // With no winner, the completed worker that placed the most activities is
                    // kept, with completion percent breaking ties, as the best partial result.
                    var partials = new List<FetRunResult>();
                    foreach (Task<FetRunResult> t in tasks)
                    {
                        try
                        {
                            if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                                partials.Add(t.Result);
                        }
                        catch { }
                    }

                    FetRunResult bestPartial = partials
                        .OrderByDescending(r => r.LiveProgress != null ? r.LiveProgress.HighestPlaced : 0)
                        .ThenByDescending(r => r.LiveProgress != null ? r.LiveProgress.CompletionPercent : 0)
                        .FirstOrDefault();

                    if (cancellationToken.IsCancellationRequested)
                    {
                        // ToCancelledResult loads partial cells from the worker's folder, so it
                        // must run before the race folder is cleared.
                        GenerationResult cancelled = ToCancelledResult(bestPartial, null);
                        WorkCleanupService.ClearAllRaceFolders(raceRoot);
                        return cancelled;
                    }

                    // Reports the most recent worker failure, or a generic message when no worker
                    // gave one.
                    string lastError = failures.Count > 0 ? failures[failures.Count - 1] : "فشلت كل المحاولات المتوازية.";
                    WorkCleanupService.ClearAllRaceFolders(raceRoot);
                    return GenerationResult.Failed(lastError);
                }

                progress.Report("قراءة نتائج الجدول الفائز (عامل " + winner.WorkerIndex + ")" +
                    (_roomAssignMode == RoomAssignMode.Program ? " وتعيين قاعات الأفواج المتنقلة..." : "..."));
                List<TimetableCell> cells;
                string loadError;
                // The winner's output has to be loaded before cleanup below deletes the race
                // folder.
                if (!TimetableService.LoadFromFetOutput(winner.ResultDirectory, AppPaths.CurrentFet, out cells, out loadError, true))
                    return GenerationResult.Failed(loadError);

                FetRunStatistics stats = FetStatisticsService.Collect(
                    winner.ResultDirectory,
                    AppPaths.CurrentFet,
                    true,
                    winner.Message,
                    winner.WorkerIndex,
                    softCount,
                    hardCount);
                winner.Statistics = stats;

                // ResultDirectory is left empty because the race folder is deleted once saving is
                // done; the single winner is Index 1 and active.
                var successInfo = new TimetableGenerationInfo
                {
                    Index = 1,
                    Cells = cells,
                    ResultDirectory = string.Empty,
                    SoftConflictsWeight = stats.SoftConflictsWeight,
                    SoftBrokenCount = stats.SoftBrokenCount,
                    SoftSatisfiedPercent = stats.SoftSatisfiedPercent,
                    HardSatisfiedPercent = stats.HardSatisfiedPercent,
                    IsActive = true
                };

                progress.Report("حفظ الجدول الفائز...");
                // The saved batch holds only the winner, and it is also written as the current
                // timetable.
                TimetableGenerationStore.SaveBatch(new List<TimetableGenerationInfo> { successInfo }, 1);
                TimetableService.Save(cells);

                progress.Report("تنظيف ملفات التوليد المؤقتة...");
                // Removes this race's folder, then any other race folders, then runs the general
                // pruning.
                WorkCleanupService.DeleteRaceRoot(raceRoot);
                WorkCleanupService.ClearAllRaceFolders(null);
                WorkCleanupService.AutoPrune();

                string summaryText = "توليد متعدد متوازٍ: فاز العامل " + winner.WorkerIndex + " من أصل " + workers + "." +
                    Environment.NewLine + (stats.Message ?? winner.Message);

                return GenerationResult.Completed(cells, string.Empty, "تم اعتماد أول جدول ناجح.", summaryText);
            }
        }

        private static void TryCleanupRaceLosers(string raceRoot, int winnerIndex)
        {
            WorkCleanupService.DeleteRaceRoot(raceRoot);
        }

        /// <summary>
        /// Works like the sequential local path, but each run goes through FetVpsService. A cancel
        /// seen by a check throws OperationCanceledException instead of returning a result. A
        /// remote run that reports cancellation returns a cancelled result with no progress, cells
        /// or directory.
        /// </summary>
        private GenerationResult GenerateTimetableViaVps(
            IProgress<string> progress,
            int timetableCount,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report("تصدير بيانات المدرسة...");
            string exportError;
            if (!FetExportService.Generate(AppPaths.CurrentFet, out exportError, _roomAssignMode))
                return GenerationResult.Failed(exportError);

            cancellationToken.ThrowIfCancellationRequested();

            int softCount;
            int hardCount;
            FetStatisticsService.CountConstraints(AppPaths.CurrentFet, out softCount, out hardCount);

            int runs = Math.Max(1, Math.Min(20, timetableCount));
            var allStats = new List<FetRunStatistics>();
            var successful = new List<TimetableGenerationInfo>();

            for (int i = 1; i <= runs; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (i > 1)
                {
                    for (int w = 0; w < 900; w += 100)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        System.Threading.Thread.Sleep(100);
                    }
                }

                progress.Report("توليد عبر VPS — جدول " + i + " من " + runs + "...");

                // Status messages from the remote service are passed straight on to the progress
                // reporter.
                FetVpsRunResult vpsRun = FetVpsService.RunRemoteGeneration(
                    AppPaths.CurrentFet,
                    delegate(string msg) { progress.Report(msg); },
                    cancellationToken);

                if (vpsRun.Cancelled || cancellationToken.IsCancellationRequested)
                    return GenerationResult.CreateCancelled(null, null, null);

                // Statistics come from whatever result directory the remote run returned, and are
                // recorded even when it failed.
                FetRunStatistics stats = FetStatisticsService.Collect(
                    vpsRun.ResultDirectory,
                    AppPaths.CurrentFet,
                    vpsRun.Success,
                    vpsRun.Message,
                    i,
                    softCount,
                    hardCount);

                allStats.Add(stats);

                if (!vpsRun.Success)
                    continue;

                progress.Report("قراءة نتائج الجدول " + i + " من " + runs + (_roomAssignMode == RoomAssignMode.Program ? " وتعيين قاعات الأفواج المتنقلة..." : "..."));
                List<TimetableCell> cells;
                string loadError;
                if (!TimetableService.LoadFromFetOutput(vpsRun.ResultDirectory, AppPaths.CurrentFet, out cells, out loadError, true))
                {
                    stats.Success = false;
                    stats.Message = loadError;
                    continue;
                }

                successful.Add(new TimetableGenerationInfo
                {
                    Index = successful.Count + 1,
                    Cells = cells,
                    ResultDirectory = vpsRun.ResultDirectory ?? string.Empty,
                    SoftConflictsWeight = stats.SoftConflictsWeight,
                    SoftBrokenCount = stats.SoftBrokenCount,
                    SoftSatisfiedPercent = stats.SoftSatisfiedPercent,
                    HardSatisfiedPercent = stats.HardSatisfiedPercent
                });
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (successful.Count == 0)
            {
                FetRunStatistics failedStats = allStats.LastOrDefault(r => r != null && !string.IsNullOrWhiteSpace(r.Message));
                return GenerationResult.Failed(failedStats != null ? failedStats.Message : "فشل توليد كل المحاولات على الخادم.");
            }

            for (int i = 0; i < successful.Count; i++)
                successful[i].Index = i + 1;

            TimetableGenerationInfo best = successful
                .OrderBy(g => g.SoftConflictsWeight)
                .ThenBy(g => g.SoftBrokenCount)
                .First();

            foreach (var gen in successful)
                gen.IsActive = gen.Index == best.Index;

            progress.Report("حفظ التوليدات وتجهيز العرض...");
            TimetableGenerationStore.SaveBatch(successful, best.Index);
            TimetableService.Save(best.Cells);

            FetRunStatistics act = allStats.FirstOrDefault(r =>
                r != null && r.Success &&
                Math.Abs(r.SoftConflictsWeight - best.SoftConflictsWeight) < 0.0001 &&
                r.SoftBrokenCount == best.SoftBrokenCount);
            if (act == null)
                act = allStats.FirstOrDefault(r => r != null && r.Success);

            string summaryText = FetStatisticsService.BuildMultiRunSummary(allStats, act);
            return GenerationResult.Completed(best.Cells, best.ResultDirectory,
                "تم حفظ " + successful.Count + " توليداً عبر VPS.", summaryText);
        }

        /// <summary>
        /// Builds the result for a stopped generation. When a timetable already finished, that
        /// timetable is returned; otherwise the best partial stage output is found and loaded.
        /// </summary>
        private GenerationResult ToCancelledResult(FetRunResult run, List<TimetableGenerationInfo> successful)
        {
            if (successful != null && successful.Count > 0)
            {
                TimetableGenerationInfo best = successful
                    .OrderBy(g => g.SoftConflictsWeight)
                    .ThenBy(g => g.SoftBrokenCount)
                    .First();

                // A finished timetable exists, so progress is shown as fully placed. Example:
                // total 420, current 300, highest 350 becomes 420 and 420; when the total is 0,
                // current stays and highest becomes the larger of the two.
                FetLiveProgress comp = run != null && run.LiveProgress != null
                    ? run.LiveProgress.Clone()
                    : FetStatisticsService.CreateInitial(AppPaths.CurrentFet, 0);

                comp.CurrentPlaced = comp.TotalActivities > 0 ? comp.TotalActivities : comp.CurrentPlaced;
                comp.HighestPlaced = Math.Max(comp.HighestPlaced, comp.CurrentPlaced);
                if (comp.TotalActivities > 0)
                    comp.HighestPlaced = comp.TotalActivities;
                comp.StatusLine = "وُجد جدول مكتمل قبل الإيقاف.";

                return GenerationResult.CreateCancelled(comp, best.Cells, best.ResultDirectory);
            }

            // The progress source is, in order, the run's own live progress, then the page's last
            // progress, then a fresh initial state.
            FetLiveProgress live = run != null && run.LiveProgress != null
                ? run.LiveProgress.Clone()
                : (_lastLiveProgress != null ? _lastLiveProgress.Clone() : FetStatisticsService.CreateInitial(AppPaths.CurrentFet, 0));

            // The run's result directory is preferred; the directory recorded in the live progress
            // is the fallback.
            string dir = run != null && !string.IsNullOrWhiteSpace(run.ResultDirectory) ? run.ResultDirectory : live.ResultDirectory;
            // Uses the higher of the current and best placement counts to judge which stage output
            // fits the progress shown.
            int placed = Math.Max(live.CurrentPlaced, live.HighestPlaced);

            if (string.IsNullOrWhiteSpace(dir))
            {
                // With no directory known, WorkOutput is searched for the stage folder that best
                // fits the placed count.
                dir = FetRunnerService.FindBestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet, placed);
            }
            else if (placed > 0)
            {
                int dirPlaced = FetStatisticsService.CountPlacedActivities(dir, AppPaths.CurrentFet);
                // A directory whose placed count differs from the progress by more than 2 is
                // replaced by a better search result, if one is found. Example: progress 300,
                // directory 250 triggers a search; directory 299 is kept.
                if (dirPlaced > 0 && Math.Abs(dirPlaced - placed) > 2)
                {
                    string better = FetRunnerService.FindBestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet, placed);
                    if (!string.IsNullOrWhiteSpace(better))
                        dir = better;
                }
            }

            // Progress is refreshed from the chosen directory's files, so the figures shown match
            // the cells returned.
            live = FetStatisticsService.ReadSnapshot(dir, AppPaths.CurrentFet, live);
            if (!string.IsNullOrWhiteSpace(dir))
                live.ResultDirectory = dir;

            List<TimetableCell> partialCells = null;
            string ignoredError;
            if (!string.IsNullOrWhiteSpace(dir))
            {
                // Loading is best effort: its error is ignored, and partialCells may stay null,
                // which is passed on as is.
                TimetableService.LoadFromFetOutput(dir, AppPaths.CurrentFet, out partialCells, out ignoredError, true);
            }

            return GenerationResult.CreateCancelled(live, partialCells, dir);
        }

    }
}
