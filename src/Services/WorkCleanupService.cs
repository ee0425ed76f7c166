using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zensalix.Services
{
    /// <summary>
    /// Keeps the work folders that AppPaths names from filling the disk: the engine's output
    /// (work\output: logs and timetables\&lt;input name&gt;[-highest|-current] folders), the race
    /// runs (work\race\&lt;timestamp&gt;\wNN, one output folder per worker), downloaded server
    /// results and old print files. Every method swallows file errors: cleanup never stops a
    /// generation.
    /// </summary>
    public static class WorkCleanupService
    {
        /// <summary>Free space one engine run needs for its output folders.</summary>
        private const long BytesPerEngineRun = 150L * 1024 * 1024;

        /// <summary>Finished results AutoPrune keeps in work\output\timetables.</summary>
        private const int AutoKeepGenerations = 3;

        /// <summary>Print files older than this are removed by AutoPrune.</summary>
        private static readonly TimeSpan PrintFileAge = TimeSpan.FromDays(2);

        private static readonly object Gate = new object();

        private static string RaceDirectory => Path.Combine(AppPaths.WorkDirectory, "race");

        /// <summary>
        /// The routine cleanup at start and after a generation: older results beyond the last
        /// few, race runs beyond the last two, surplus stage snapshots, downloaded server archives
        /// and old print files.
        /// </summary>
        public static void AutoPrune()
        {
            Clean(keepGenerations: AutoKeepGenerations, keepRaceRuns: 2, keepRaceRunsPerStage: 1);
            lock (Gate)
            {
                foreach (string zip in SafeFiles(AppPaths.WorkDirectory, "vps-result-*.zip"))
                {
                    TryDeleteFile(zip);
                }

                DateTime limit = DateTime.Now - PrintFileAge;
                foreach (string file in SafeFiles(AppPaths.WorkPrint, "*"))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < limit)
                        {
                            TryDeleteFile(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the newest <paramref name="keepGenerations"/> finished results in the work output
        /// and the latest stage snapshots (highest and current) there, the newest
        /// <paramref name="keepRaceRuns"/> race runs, and in each kept worker folder the newest
        /// <paramref name="keepRaceRunsPerStage"/> snapshot of each stage kind. The rest is
        /// deleted.
        /// </summary>
        public static void Clean(int keepGenerations, int keepRaceRuns, int keepRaceRunsPerStage)
        {
            lock (Gate)
            {
                string timetables = Path.Combine(AppPaths.WorkOutput, "timetables");
                List<DirectoryInfo> finished = SafeDirectories(timetables)
                    .Where(d => StageKind(d.Name) == 0)
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .ToList();
                foreach (DirectoryInfo d in finished.Skip(Math.Max(0, keepGenerations)))
                {
                    TryDeleteDirectory(d.FullName);
                }

                PruneStages(AppPaths.WorkOutput, 1, 1);

                List<DirectoryInfo> runs = SafeDirectories(RaceDirectory)
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .ToList();
                foreach (DirectoryInfo run in runs.Skip(Math.Max(0, keepRaceRuns)))
                {
                    TryDeleteDirectory(run.FullName);
                }

                int perStage = Math.Max(1, keepRaceRunsPerStage);
                foreach (DirectoryInfo run in runs.Take(Math.Max(0, keepRaceRuns)))
                {
                    foreach (DirectoryInfo worker in SafeDirectories(run.FullName))
                    {
                        PruneStages(worker.FullName, perStage, perStage);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every folder and file inside <paramref name="raceRoot"/> (one race run's worker
        /// folders), or inside work\race — all race runs — when it is null or empty. The folder
        /// itself stays.
        /// </summary>
        public static void ClearAllRaceFolders(string raceRoot)
        {
            string root = string.IsNullOrWhiteSpace(raceRoot) ? RaceDirectory : raceRoot;
            lock (Gate)
            {
                foreach (DirectoryInfo d in SafeDirectories(root))
                {
                    TryDeleteDirectory(d.FullName);
                }

                foreach (string f in SafeFiles(root, "*"))
                {
                    TryDeleteFile(f);
                }
            }
        }

        /// <summary>Deletes one race run folder with everything in it.</summary>
        public static void DeleteRaceRoot(string raceRoot)
        {
            if (string.IsNullOrWhiteSpace(raceRoot))
            {
                return;
            }

            lock (Gate)
            {
                TryDeleteDirectory(raceRoot);
            }
        }

        /// <summary>
        /// Checks the free space of the disk that holds the work folder: one engine run's worth,
        /// or one per race worker for a parallel race. When the size cannot be read the answer is
        /// yes, so a generation is never refused for lack of information.
        /// </summary>
        public static bool HasEnoughDiskSpace(bool raceParallel, out string message)
        {
            message = string.Empty;
            long needed = BytesPerEngineRun * (raceParallel ? FetRunnerService.RaceWorkerCount : 1);
            long free;
            if (!TryGetFreeSpace(AppPaths.WorkDirectory, out free) || free >= needed)
            {
                return true;
            }

            message = "القرص ممتلئ — لا مساحة لحفظ نتائج التوليد." + Environment.NewLine +
                      "المساحة المتاحة: " + (free / (1024 * 1024)) + " ميغابايت، والمطلوب " +
                      (needed / (1024 * 1024)) + " ميغابايت على الأقل" +
                      (raceParallel ? " للتوليد المتعدد المتوازي." : ".") + Environment.NewLine +
                      "حرّر مساحة على القرص ثم أعد المحاولة.";
            return false;
        }

        /// <summary>
        /// Full cleanup before a generation from scratch: the engine's previous output (logs,
        /// results, stage snapshots, the dump trigger) and every race run.
        /// </summary>
        public static void PrepareForNewGeneration()
        {
            lock (Gate)
            {
                foreach (DirectoryInfo d in SafeDirectories(AppPaths.WorkOutput))
                {
                    TryDeleteDirectory(d.FullName);
                }

                foreach (string f in SafeFiles(AppPaths.WorkOutput, "*"))
                {
                    TryDeleteFile(f);
                }
            }

            ClearAllRaceFolders(null);
            try
            {
                AppPaths.EnsureWorkDirectories();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called while an engine writes into <paramref name="outputDir"/>: keeps the best
        /// <paramref name="keepHighest"/> highest-stage snapshots (highest stage number, then
        /// newest) and the newest <paramref name="keepCurrent"/> current dumps in its timetables
        /// folder, and deletes older ones. The finished result folder is never touched.
        /// </summary>
        public static void PruneRunningOutput(string outputDir, int keepHighest, int keepCurrent)
        {
            if (string.IsNullOrWhiteSpace(outputDir))
            {
                return;
            }

            lock (Gate)
            {
                PruneStages(outputDir, Math.Max(1, keepHighest), Math.Max(1, keepCurrent));
            }
        }

        private static void PruneStages(string outputDir, int keepHighest, int keepCurrent)
        {
            List<DirectoryInfo> dirs = SafeDirectories(Path.Combine(outputDir, "timetables")).ToList();
            var highest = dirs.Where(d => StageKind(d.Name) == 1)
                .OrderByDescending(d => StageNumber(d.Name))
                .ThenByDescending(d => d.LastWriteTimeUtc)
                .ToList();
            var current = dirs.Where(d => StageKind(d.Name) == 2)
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .ToList();
            foreach (DirectoryInfo d in highest.Skip(keepHighest).Concat(current.Skip(keepCurrent)))
            {
                TryDeleteDirectory(d.FullName);
            }
        }

        /// <summary>
        /// 1 for a highest-stage snapshot (&lt;base&gt;-highest or &lt;base&gt;-highest-N), 2 for a
        /// current dump (&lt;base&gt;-current…), 0 for a finished result.
        /// </summary>
        private static int StageKind(string name)
        {
            if (name.IndexOf("-highest", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1;
            }

            return name.IndexOf("-current", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0;
        }

        private static int StageNumber(string name)
        {
            Match m = Regex.Match(name, @"highest-(\d+)", RegexOptions.IgnoreCase);
            int n;
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : 0;
        }

        private static bool TryGetFreeSpace(string path, out long free)
        {
            free = 0;
            try
            {
                string full = Path.GetFullPath(path);
                // The drive whose root is the longest prefix of the path: C:\ on Windows, the
                // mount point on Linux.
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d =>
                    {
                        try
                        {
                            return d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderByDescending(d => d.RootDirectory.FullName.Length)
                    .FirstOrDefault();
                if (drive == null)
                {
                    return false;
                }

                free = drive.AvailableFreeSpace;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static IEnumerable<DirectoryInfo> SafeDirectories(string path)
        {
            try
            {
                return Directory.Exists(path) ? new DirectoryInfo(path).GetDirectories() : new DirectoryInfo[0];
            }
            catch
            {
                return new DirectoryInfo[0];
            }
        }

        private static IEnumerable<string> SafeFiles(string path, string pattern)
        {
            try
            {
                return Directory.Exists(path) ? Directory.GetFiles(path, pattern) : new string[0];
            }
            catch
            {
                return new string[0];
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
