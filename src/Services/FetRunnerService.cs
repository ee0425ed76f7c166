/*
 * Runs an external timetable engine as a child process for one input file, feeds its console
 * output into a live progress object, and turns its logs and output folders into a FetRunResult.
 * Run finds the executable, builds the command line, starts the process and adds it to a
 * lock-guarded list, so KillAllFetProcesses can stop every run at once. While the process runs, a
 * 250 ms polling loop asks for an on-disk dump, rereads the best stage folder or the
 * placed-activities log, prunes old output and watches the cancellation token. FindResultDir
 * chooses result and stage folders under outputDir/timetables by stage number, placed count and
 * write time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zensalix.Services
{
    public static class FetRunnerService
    {
        public const int RaceWorkerCount = 4;

        /// <summary>
        /// Guards ActiveFetProcesses, which is touched from callers of Run on any thread and from
        /// KillAllFetProcesses.
        /// </summary>
        private static readonly object ProcessGate = new object();
        /// <summary>
        /// Holds every engine process started by Run that has not yet been untracked, so a global
        /// stop can reach processes whose Run call is still waiting on them.
        /// </summary>
        private static readonly List<Process> ActiveFetProcesses = new List<Process>();

        /// <summary>
        /// Stops tracked processes first, then sweeps by process name for both the current and the
        /// legacy engine, which also catches engines this class never started.
        /// </summary>
        public static void KillAllFetProcesses()
        {
            // The lock is held while each process is killed, and on Unix TryKillProcess can wait
            // up to about 14 s per process, so TrackProcess and UntrackProcess block for that
            // long.
            lock (ProcessGate)
            {
                // Iterates over a copy so the list can be cleared afterwards without changing the
                // collection during the loop.
                foreach (Process process in ActiveFetProcesses.ToList())
                {
                    TryKillProcess(process);
                }

                ActiveFetProcesses.Clear();
            }

            KillEngineByName(EngineProcessName, EngineExeName);
            KillEngineByName(LegacyEngineProcessName, LegacyEngineExeName);
        }

        /// <summary>
        /// Adds a newly started process after dropping entries that are null or have exited, so the
        /// list does not grow across many runs.
        /// </summary>
        private static void TrackProcess(Process process)
        {
            if (process == null)
            {
                return;
            }

            lock (ProcessGate)
            {
                ActiveFetProcesses.RemoveAll(p =>
                {
                    try
                    {
                        return p == null || p.HasExited;
                    }
                    catch
                    {
                        // HasExited throws when the Process object has no usable handle; such
                        // entries are treated as finished and removed.
                        return true;
                    }
                });
                ActiveFetProcesses.Add(process);
            }
        }

        /// <summary>
        /// A process that is not in the list is ignored, because List.Remove returns false and
        /// nothing else happens.
        /// </summary>
        private static void UntrackProcess(Process process)
        {
            if (process == null)
            {
                return;
            }

            lock (ProcessGate)
            {
                ActiveFetProcesses.Remove(process);
            }
        }

        /// <summary>
        /// Uses two methods one after the other; errors from each are swallowed so a failure in the
        /// first never prevents the second.
        /// </summary>
        private static void KillEngineByName(string processName, string exeName)
        {
            // Managed API — works even for processes not started by us.
            try
            {
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    TryKillProcess(process);
                }
            }
            catch
            {
            }

            // Last-resort OS-level kill.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "taskkill";
                // /F forces termination and /T includes child processes; where taskkill cannot be
                // started, Process.Start throws and the catch below absorbs it.
                psi.Arguments = "/F /IM " + exeName + " /T";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process tk = Process.Start(psi))
                {
                    if (tk != null)
                    {
                        // Waits at most 5 s so a hung taskkill cannot stall a stop indefinitely.
                        tk.WaitForExit(5000);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Executable names are passed to taskkill and to the folder search, while the process
        /// names, without extension, are what Process.GetProcessesByName matches.
        /// </summary>
        public const string EngineExeName = "telvoro_cl.exe";
        public const string EngineFolderName = "paramo";
        private const string LegacyEngineFolderName = "fet-engine";
        private const string EngineProcessName = "telvoro_cl";
        private const string LegacyEngineExeName = "fet-cl.exe";
        private const string LegacyEngineProcessName = "fet-cl";

        /// <summary>
        /// Searches four roots in order, the app directory, its parent, four levels up and the dist
        /// folder four levels up; within each root the current folder comes before the legacy
        /// folder, and in each folder the current executable before the legacy one. The first
        /// existing file wins, and null is returned if none exists.
        /// </summary>
        public static string FindFetExecutable()
        {
            string baseDir = AppPaths.AppDirectory;
            string[] roots = new[]
            {
                baseDir,
                Path.GetFullPath(Path.Combine(baseDir, "..")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "dist"))
            };

            string[] folderNames = new[] { EngineFolderName, LegacyEngineFolderName };
            foreach (string root in roots)
            {
                foreach (string folder in folderNames)
                {
                    string folderPath = Path.Combine(root, folder);
                    string primary = Path.Combine(folderPath, EngineExeName);
                    if (File.Exists(primary))
                    {
                        return primary;
                    }

                    string legacy = Path.Combine(folderPath, LegacyEngineExeName);
                    if (File.Exists(legacy))
                    {
                        return legacy;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Convenience overloads: no output directory, no seed, worker 0 and no progress sink, so
        /// the full overload falls back to AppPaths.WorkOutput and a generated seed.
        /// </summary>
        public static FetRunResult Run(string inputFile, int timeLimitSeconds)
        {
            return Run(inputFile, timeLimitSeconds, CancellationToken.None, null, null, 0, null);
        }
        public static FetRunResult Run(string inputFile, int timeLimitSeconds, CancellationToken cancellationToken)
        {
            return Run(inputFile, timeLimitSeconds, cancellationToken, null, null, 0, null);
        }

        /// <summary>
        /// Never throws for engine problems: every failure path returns a result with a message,
        /// and ExitCode stays -1 unless the process exits, or -2 when stopped during the run.
        /// </summary>
        public static FetRunResult Run(
            string inputFile,
            int timeLimitSeconds,
            CancellationToken cancellationToken,
            string outputDirectory,
            FetRandomSeed seed,
            int workerIndex = 0,
            IProgress<FetLiveProgress> liveProgress = null)
        {
            // -1 marks a run that never got a real exit code, such as a missing executable or
            // input file.
            FetRunResult result = new FetRunResult { ExitCode = -1, WorkerIndex = workerIndex };
            string exe = FindFetExecutable();
            if (string.IsNullOrEmpty(exe))
            {
                result.Message = "لم يتم العثور على محرك التوليد." + Environment.NewLine +
                                 "أعد تثبيت البرنامج أو تواصل مع الدعم.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
            {
                result.Message = "ملف البيانات غير موجود: " + inputFile;
                return result;
            }

            // Checked before any folder is created or process started, so a stop that is already
            // requested leaves no traces on disk.
            if (cancellationToken.IsCancellationRequested)
            {
                result.Cancelled = true;
                result.Message = "تم إيقاف التوليد بواسطة المستخدم.";
                result.LiveProgress = FetStatisticsService.CreateInitial(inputFile, workerIndex);
                return result;
            }

            string outputDir = string.IsNullOrWhiteSpace(outputDirectory) ? AppPaths.WorkOutput : outputDirectory;
            Directory.CreateDirectory(outputDir);
            // The engine writes into these subfolders, and the result and stage lookups below
            // require timetables to exist.
            Directory.CreateDirectory(Path.Combine(outputDir, "timetables"));
            Directory.CreateDirectory(Path.Combine(outputDir, "logs"));

            // The same live instance is updated by the output handler, the dump refresh and the
            // log refresh, always under liveLock once the process is started.
            FetLiveProgress live = FetStatisticsService.CreateInitial(inputFile, workerIndex);
            result.LiveProgress = live;
            // Worker 0 and worker 1 both get seed 1, because Math.Max(1, 0) is 1; workers 2 and 3
            // get 2 and 3.
            if (seed == null)
            {
                seed = FetRandomSeed.Create(Math.Max(1, workerIndex));
            }

            result.UsedSeed = seed;
            // An initial report is sent before the process starts, so the UI shows the run even if
            // the engine prints nothing.
            ReportLive(liveProgress, live, force: true);

            // A non-positive limit means a large fixed default; positive limits are raised to at
            // least 30, so 10 becomes 30 and 120 stays 120.
            int limit = timeLimitSeconds <= 0 ? 2592000 : Math.Max(30, timeLimitSeconds);
            // Paths are wrapped by Quote so spaces in input or output paths survive argument
            // splitting.
            string args = "--inputfile=" + Quote(inputFile) +
                          " --outputdir=" + Quote(outputDir) +
                          " --language=ar --timelimitseconds=" + limit.ToString() +
                          " --htmllevel=0 " + seed.ToCliArguments();

            // Both streams are redirected as UTF-8 and read asynchronously below; UseShellExecute
            // must be false for redirection to be allowed.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppPaths.AppDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // FET's command-line engine prints its dialogs (the data it rejects) on standard output
            // and writes no logs\errors.txt, so its output is kept for the failure message.
            StringBuilder engineOutput = new StringBuilder();
            try
            {
                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException("تعذّر بدء محرك التوليد.");
                    }

                    // Tracked immediately after start so KillAllFetProcesses can reach it even
                    // while this method is still inside its polling loop.
                    TrackProcess(process);
                    try
                    {
                    // Output handlers run on thread-pool threads, concurrently with the polling
                    // loop, so all writes to live and engineOutput go through this lock.
                    object liveLock = new object();
                    DateTime lastUiReport = DateTime.MinValue;
                    // Every non-empty line is kept for the failure message even if it changes no
                    // progress; UI reports are throttled to one per 400 ms. For example, lines
                    // that change progress at 0, 100 and 500 ms report at 0 and 500, because
                    // lastUiReport starts at DateTime.MinValue.
                    DataReceivedEventHandler onOutput = delegate(object _, DataReceivedEventArgs e)
                    {
                        if (string.IsNullOrEmpty(e.Data))
                        {
                            return;
                        }

                        lock (liveLock)
                        {
                            engineOutput.AppendLine(e.Data);
                            bool changed = FetStatisticsService.TryParseStdoutLine(e.Data, live);
                            if (!changed)
                            {
                                return;
                            }

                            if ((DateTime.UtcNow - lastUiReport).TotalMilliseconds < 400)
                            {
                                return;
                            }

                            lastUiReport = DateTime.UtcNow;
                            ReportLive(liveProgress, live, false);
                        }
                    };

                    process.OutputDataReceived += onOutput;
                    // Standard error goes to the same handler, so both streams feed one buffer and
                    // one parser.
                    process.ErrorDataReceived += onOutput;
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    DateTime refreshStart = DateTime.UtcNow;
                    DateTime lastCleanup = DateTime.UtcNow;

                    // Polls every 250 ms instead of waiting without a timeout, so periodic
                    // refreshes and cancellation are handled while the engine runs.
                    while (!process.WaitForExit(250))
                    {
                        // Every 3 s a dump is requested and the newest on-disk state is merged
                        // into live; with no stage folder yet, the refresh falls back to the
                        // placed-activities log.
                        if ((DateTime.UtcNow - refreshStart).TotalSeconds >= 3.0)
                        {
                            refreshStart = DateTime.UtcNow;
                            TryRequestSigwrite(outputDir);
                            RefreshLiveFromDump(outputDir, inputFile, live, liveLock);
                            ReportLive(liveProgress, live, false);
                        }

                        if ((DateTime.UtcNow - lastCleanup).TotalSeconds >= 20.0)
                        {
                            lastCleanup = DateTime.UtcNow;
                            try
                            {
                                // Runs every 20 s; pruning errors are ignored so housekeeping can
                                // never end the run.
                                WorkCleanupService.PruneRunningOutput(outputDir, 2, 1);
                            }
                            catch
                            {
                            }
                        }

                        // On stop, the engine is asked for a dump both by trigger file and, on
                        // Unix, by signal, then given up to 1.8 s to produce a stage folder before
                        // it is killed.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            TryRequestSigwrite(outputDir);
                            TryRequestStageWrite(process);
                            WaitForDump(outputDir, inputFile, live, liveLock, 1800);
                            RefreshLiveFromDump(outputDir, inputFile, live, liveLock);
                            TryKillProcess(process);

                            result.Cancelled = true;
                            result.ExitCode = -2;
                            result.Message = "تم إيقاف التوليد بواسطة المستخدم.";
                            // Prefers the highest-stage folder whose placed count is close to the
                            // best count seen live, then any result folder.
                            result.ResultDirectory = FindBestStageDir(outputDir, inputFile, Math.Max(live.CurrentPlaced, live.HighestPlaced));
                            if (string.IsNullOrEmpty(result.ResultDirectory))
                            {
                                result.ResultDirectory = FindTimetableResultDir(outputDir, inputFile);
                            }

                            // The snapshot read from the chosen folder replaces the live object in
                            // the result, so the caller sees the counts stored on disk.
                            result.LiveProgress = FetStatisticsService.ReadSnapshot(result.ResultDirectory, inputFile, live);
                            if (!string.IsNullOrEmpty(result.ResultDirectory))
                            {
                                result.LiveProgress.ResultDirectory = result.ResultDirectory;
                            }

                            ReportLive(liveProgress, result.LiveProgress, true);
                            return result;
                        }
                    }

                    // WaitForExit with no timeout also waits for the redirected streams to finish,
                    // so every output line has reached engineOutput before it is used below.
                    try
                    {
                        process.WaitForExit();
                    }
                    catch
                    {
                    }

                    result.ExitCode = process.ExitCode;
                    }
                    finally
                    {
                        // Untracked first so a concurrent KillAllFetProcesses does not act on this
                        // process, then killed in case an exception left it running; after a
                        // normal exit the kill step only waits briefly.
                        UntrackProcess(process);
                        TryKillProcess(process);
                    }
                }

                // Covers a stop requested just as the process exited on its own; ExitCode keeps
                // the real exit code here instead of -2.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    result.Message = "تم إيقاف التوليد بواسطة المستخدم.";
                    result.ResultDirectory = FindBestStageDir(outputDir, inputFile, Math.Max(live.CurrentPlaced, live.HighestPlaced));
                    if (string.IsNullOrEmpty(result.ResultDirectory))
                    {
                        result.ResultDirectory = FindTimetableResultDir(outputDir, inputFile);
                    }

                    result.LiveProgress = FetStatisticsService.ReadSnapshot(result.ResultDirectory, inputFile, live);
                    if (!string.IsNullOrEmpty(result.ResultDirectory))
                    {
                        result.LiveProgress.ResultDirectory = result.ResultDirectory;
                    }

                    ReportLive(liveProgress, result.LiveProgress, true);
                    return result;
                }

                // A missing or unreadable result.txt yields an empty string, which the success
                // test below treats as failure.
                string log = ReadResultLog(outputDir);
                string errorsLog = FetErrorMessageService.ReadErrorsLog(outputDir);
                // When logs\errors.txt is empty or absent, the collected console output is used as
                // the error text instead.
                if (string.IsNullOrWhiteSpace(errorsLog))
                {
                    errorsLog = engineOutput.ToString();
                }

                // Picks the newest folder holding a result file, without the stage preference used
                // on cancellation.
                result.ResultDirectory = FindTimetableResultDir(outputDir, inputFile);
                result.LiveProgress = FetStatisticsService.ReadSnapshot(result.ResultDirectory, inputFile, live);
                ReportLive(liveProgress, result.LiveProgress, true);

                // Success is decided only by the text in the result log ("Simulation successful" from
                // FET's command-line engine). The exit code is only used to build the failure
                // message.
                if (log.IndexOf("Generation successful", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    log.IndexOf("Simulation successful", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Success = true;
                    result.Message = "تم توليد الجدول بنجاح.";
                }
                else
                {
                    result.Message = FetErrorMessageService.ToUserMessage(errorsLog, log, result.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // Covers start failures and I/O errors alike; the exception text is appended after
                // the user-facing message.
                result.Message = "تعذّر تشغيل محرك التوليد." + Environment.NewLine + "التفاصيل: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Sends a clone so the receiver never shares the object that the output handler keeps
        /// changing; exceptions thrown by the receiver are swallowed so the UI cannot break the
        /// run.
        /// </summary>
        private static void ReportLive(IProgress<FetLiveProgress> progress, FetLiveProgress live, bool force)
        {
            if (progress == null || live == null)
            {
                return;
            }

            try
            {
                progress.Report(live.Clone());
            }
            catch
            {
            }
        }

        /// <summary>Ask the engine to write a dump.</summary>
        private static void TryRequestSigwrite(string outputDir)
        {
            if (string.IsNullOrWhiteSpace(outputDir))
            {
                return;
            }

            // An existing trigger file is left as is, so repeated requests every 3 s do not
            // rewrite it.
            string trigger = Path.Combine(outputDir, "sigwrite");
            try
            {
                if (File.Exists(trigger))
                {
                    return;
                }

                File.WriteAllText(trigger, "1", Encoding.ASCII);
            }
            catch
            {
            }
        }

        /// <summary>
        /// FET's command-line engine has no dump trigger file: on SIGTERM it writes its current
        /// and highest-stage timetables and exits. Outside Windows the engine is asked that way
        /// and given up to 10 s to finish writing before it is killed.
        /// </summary>
        private static void TryRequestStageWrite(Process process)
        {
            // Only Unix-like platforms get the signal; on Windows this returns at once and the
            // caller goes straight to Kill.
            if (process == null || Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return;
            }

            try
            {
                // Signal 15 is SIGTERM; kill returns 0 when the signal was delivered, and only
                // then is the 10 s wait spent.
                if (!process.HasExited && SysKill(process.Id, 15) == 0)
                {
                    process.WaitForExit(10000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds directly to the C library's kill, which exists only on Unix-like systems; it is
        /// only called behind the platform check above.
        /// </summary>
        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        private static extern int SysKill(int pid, int signal);

        /// <summary>
        /// Chooses the best folder on disk, falling back to the newest result folder and then to
        /// the log; the snapshot is merged with MergeBetter, and the status line is rebuilt
        /// afterwards under the lock.
        /// </summary>
        private static void RefreshLiveFromDump(string outputDir, string inputFile, FetLiveProgress live, object liveLock)
        {
            string stageDir = FindHighestStageDir(outputDir, inputFile);
            if (string.IsNullOrEmpty(stageDir))
            {
                stageDir = FindTimetableResultDir(outputDir, inputFile);
            }

            if (string.IsNullOrEmpty(stageDir))
            {
                RefreshLiveFromLog(outputDir, live, liveLock);
                return;
            }

            // Read outside the lock because it touches files; only the merge into the shared
            // object is locked.
            FetLiveProgress snapshot = FetStatisticsService.ReadSnapshot(stageDir, inputFile, live);
            lock (liveLock)
            {
                live.MergeBetter(snapshot);
                live.ResultDirectory = stageDir;
                live.StatusLine = FetStatisticsService.FormatLiveStatus(live);
            }
        }

        /// <summary>
        /// FET's command line writes no stage folder until it stops, but appends each new most
        /// activities placed to logs\max_placed_activities.txt; its last line updates the live
        /// counts.
        /// </summary>
        private static void RefreshLiveFromLog(string outputDir, FetLiveProgress live, object liveLock)
        {
            try
            {
                string log = Path.Combine(outputDir, "logs", "max_placed_activities.txt");
                // Only the last non-blank line is parsed, as it holds the latest maximum; a
                // missing file leaves live unchanged.
                string last = File.Exists(log)
                    ? File.ReadLines(log, Encoding.UTF8).LastOrDefault(l => !string.IsNullOrWhiteSpace(l))
                    : null;
                if (last != null)
                {
                    lock (liveLock)
                    {
                        FetStatisticsService.TryParseStdoutLine(last, live);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Polls every 200 ms, so 1800 ms allows up to nine checks; it returns early once a stage
        /// folder exists and the refresh shows a placed count or conflicts, otherwise it simply
        /// runs out of time.
        /// </summary>
        private static void WaitForDump(string outputDir, string inputFile, FetLiveProgress live, object liveLock, int timeoutMs)
        {
            int waited = 0;
            while (waited < timeoutMs)
            {
                Thread.Sleep(200);
                waited += 200;
                if (!string.IsNullOrEmpty(FindHighestStageDir(outputDir, inputFile)))
                {
                    RefreshLiveFromDump(outputDir, inputFile, live, liveLock);
                    if (live.HighestPlaced > 0 || live.TopConflicts.Count > 0)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Errors from each step are swallowed independently, so a process that exits during the
        /// call causes no exception.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            if (process == null)
            {
                return;
            }

            // An engine still running is first asked to write its stages, so a stop never loses
            // the best stage reached.
            TryRequestStageWrite(process);
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
            }

            try
            {
                // Waits up to 4 s for the exit to complete, so callers can read exit state and
                // open files afterwards.
                process.WaitForExit(4000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A preferredPlaced of -1 disables closeness matching, so this returns the highest stage
        /// folder by stage, placed count and time.
        /// </summary>
        public static string FindHighestStageDir(string outputDir, string inputFile)
        {
            return FindBestStageDir(outputDir, inputFile, -1);
        }

        /// <summary>
        /// When no highest-stage or plain result folder qualifies, this falls back to the newest
        /// result folder of any kind, including current dumps.
        /// </summary>
        public static string FindBestStageDir(string outputDir, string inputFile, int preferredPlaced)
        {
            string best = FindResultDir(outputDir, inputFile, true, preferredPlaced);
            if (!string.IsNullOrEmpty(best))
            {
                return best;
            }

            return FindTimetableResultDir(outputDir, inputFile);
        }

        public static string FindTimetableResultDir(string outputDir, string inputFile)
        {
            return FindResultDir(outputDir, inputFile, false, -1);
        }

        /// <summary>
        /// Returns string.Empty, never null, for a missing directory, no matching folders, or I/O
        /// and access errors.
        /// </summary>
        private static string FindResultDir(string outputDir, string inputFile, bool preferHighest, int preferredPlaced)
        {
            if (string.IsNullOrWhiteSpace(outputDir))
            {
                return string.Empty;
            }

            string timetablesDir = Path.Combine(outputDir, "timetables");
            if (!Directory.Exists(timetablesDir))
            {
                return string.Empty;
            }

            // A null input path gives an empty base name, which then matches folders whose names
            // begin with "-".
            string baseName = InputBaseName(inputFile);
            try
            {
                // Keeps folders named exactly after the input or starting with it plus a hyphen,
                // and only those holding at least one of the four result XML files.
                var dirs = Directory.GetDirectories(timetablesDir)
                    .Where(path =>
                    {
                        string name = Path.GetFileName(path) ?? string.Empty;
                        return name.Equals(baseName, StringComparison.OrdinalIgnoreCase) ||
                               name.StartsWith(baseName + "-", StringComparison.OrdinalIgnoreCase);
                    })
                    .Select(path =>
                    {
                        string name = Path.GetFileName(path) ?? string.Empty;
                        string resultFile = ResultXmlFiles(path, baseName).FirstOrDefault(File.Exists);
                        bool isHighest = name.IndexOf("highest", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A current dump is a non-highest folder whose name contains the base name
                        // followed by -current; such folders are skipped by the preferred
                        // non-highest choice below.
                        bool isCurrent = name.IndexOf("current", StringComparison.OrdinalIgnoreCase) >= 0 && !isHighest && name.IndexOf(baseName + "-current", StringComparison.OrdinalIgnoreCase) >= 0;
                        int stage = 0;
                        // The stage number is read from the digits after highest-; a folder
                        // without them gets stage 0.
                        Match m = Regex.Match(name, @"highest-(\d+)", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out stage);
                        }

                        // Placed activities are counted only for highest folders, because only
                        // those are compared by placed count.
                        int placed = isHighest ? FetStatisticsService.CountPlacedActivities(path, inputFile) : 0;
                        return new
                        {
                            Path = path,
                            ResultFile = resultFile,
                            IsHighest = isHighest,
                            IsCurrentDump = isCurrent,
                            Stage = stage,
                            Placed = placed,
                            WriteTime = string.IsNullOrEmpty(resultFile) ? DateTime.MinValue : File.GetLastWriteTime(resultFile)
                        };
                    })
                    .Where(x => !string.IsNullOrEmpty(x.ResultFile))
                    .ToList();

                if (dirs.Count == 0)
                {
                    return string.Empty;
                }

                if (preferHighest)
                {
                    var highest = dirs.Where(x => x.IsHighest).ToList();
                    if (highest.Count > 0)
                    {
                        // Chooses the folder closest to the live count and accepts it if its count
                        // is unknown, within 2, or at least one below the target. With target 100,
                        // folders at 98 and 105 give distances 2 and 5, so 98 is taken; a lone
                        // folder at 90 is rejected and the stage ordering below decides.
                        if (preferredPlaced > 0)
                        {
                            var chosen = highest
                                .OrderBy(x => Math.Abs(x.Placed - preferredPlaced))
                                .ThenByDescending(x => x.Stage)
                                .ThenByDescending(x => x.WriteTime)
                                .FirstOrDefault();
                            if (chosen != null && (chosen.Placed == 0 || Math.Abs(chosen.Placed - preferredPlaced) <= 2 || chosen.Placed >= preferredPlaced - 1))
                            {
                                return chosen.Path;
                            }
                        }

                        // Without an acceptable close match, the highest stage wins, then more
                        // placed activities, then the newest write.
                        var best = highest
                            .OrderByDescending(x => x.Stage)
                            .ThenByDescending(x => x.Placed)
                            .ThenByDescending(x => x.WriteTime)
                            .FirstOrDefault();
                        if (best != null)
                        {
                            return best.Path;
                        }
                    }

                    // With no highest folders, the newest plain result folder is used, skipping
                    // current dumps.
                    var current = dirs
                        .Where(x => !x.IsHighest && !x.IsCurrentDump)
                        .OrderByDescending(x => x.WriteTime)
                        .FirstOrDefault();
                    if (current != null)
                    {
                        return current.Path;
                    }
                }

                // The default ordering, and the final fallback when preferHighest finds nothing:
                // the newest result file by write time.
                return dirs
                    .OrderByDescending(x => x.WriteTime)
                    .Select(x => x.Path)
                    .FirstOrDefault() ?? string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the file name from the input's base name plus the suffix, so input data.xml with
        /// suffix _teachers.xml gives data_teachers.xml; a missing file gives string.Empty.
        /// </summary>
        public static string FindTimetableXml(string outputDir, string inputFile, string suffix)
        {
            string resultDir = FindTimetableResultDir(outputDir, inputFile);
            if (string.IsNullOrEmpty(resultDir))
            {
                return string.Empty;
            }

            string path = Path.Combine(resultDir, InputBaseName(inputFile) + (suffix ?? string.Empty));
            return File.Exists(path) ? path : string.Empty;
        }

        public static string ReadResultLog(string outputDir)
        {
            // A null outputDir makes the path relative to the current directory instead of
            // throwing.
            string log = Path.Combine(outputDir ?? string.Empty, "logs", "result.txt");
            if (!File.Exists(log))
            {
                return string.Empty;
            }

            try
            {
                return File.ReadAllText(log, Encoding.UTF8);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Order matters: FindResultDir takes the first existing file, and its write time ranks the
        /// folder.
        /// </summary>
        private static string[] ResultXmlFiles(string directory, string baseName)
        {
            return new[]
            {
                Path.Combine(directory, baseName + "_subgroups.xml"),
                Path.Combine(directory, baseName + "_groups.xml"),
                Path.Combine(directory, baseName + "_teachers.xml"),
                Path.Combine(directory, baseName + "_rooms.xml")
            };
        }

        private static string InputBaseName(string inputFile)
        {
            return Path.GetFileNameWithoutExtension(inputFile ?? string.Empty);
        }

        /// <summary>
        /// Only double quotes are escaped, with a backslash, so a"b becomes "a\"b" wrapped in
        /// quotes.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
