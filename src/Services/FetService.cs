/*
 * Exposes the solver steps: finding the executable, exporting the current data to the working .fet
 * file, and running one engine pass. It also defines the progress and statistics types the runs
 * report. FetLiveProgress turns placed-activity counts into a completion percentage and merges
 * snapshots while keeping the best placement seen. FetRunStatistics turns constraint counts into
 * satisfaction percentages and Arabic dialog text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zensalix.Services
{
    public static class FetService
    {
        public static string FindFetExecutable()
        {
            return FetRunnerService.FindFetExecutable();
        }

        public static bool GenerateFetFile(out string message)
        {
            // Makes sure the work directories exist before the exporter writes to
            // AppPaths.CurrentFet, with rooms assigned in Fet mode.
            AppPaths.EnsureWorkDirectories();
            return FetExportService.Generate(AppPaths.CurrentFet, out message, RoomAssignMode.Fet);
        }

        public static bool RunFetEngine(out string message)
        {
            // Runs once with the seed for worker 1 and no cancellation, then reports only the
            // result's message and success flag.
            FetRandomSeed seed = FetRandomSeed.Create(1);
            FetRunResult result = FetRunnerService.Run(
                AppPaths.CurrentFet,
                0,
                System.Threading.CancellationToken.None,
                null,
                seed,
                1);
            message = result.Message;
            return result.Success;
        }
    }

    /// <summary>Live solver snapshot for one worker.</summary>
    public sealed class FetLiveProgress
    {
        /// <summary>
        /// A snapshot is good enough to adopt once its completion reaches this percentage.
        /// </summary>
        public const double AdoptThresholdPercent = 90.0;

        public int WorkerIndex { get; set; }
        public int TotalActivities { get; set; }
        public int CurrentPlaced { get; set; }
        public int HighestPlaced { get; set; }
        public int SoftBrokenCount { get; set; }
        public double SoftConflictsWeight { get; set; }
        public string ResultDirectory { get; set; } = string.Empty;
        public string StatusLine { get; set; } = string.Empty;
        public List<string> TopConflicts { get; set; } = new List<string>();
        public List<string> Tips { get; set; } = new List<string>();

        public double CompletionPercent
        {
            get
            {
                // Uses the better of the current and highest placed counts, capped at the total.
                // For example, a total of 200 with 150 current and 170 highest gives 85. A total
                // of zero or less gives 100 if anything was placed, and 0 otherwise.
                int placed = Math.Max(CurrentPlaced, HighestPlaced);
                if (TotalActivities <= 0)
                {
                    return placed > 0 ? 100 : 0;
                }

                return 100.0 * Math.Min(placed, TotalActivities) / TotalActivities;
            }
        }

        public bool MeetsAdoptThreshold
        {
            // The small tolerance lets a value just under 90 due to rounding, such as 89.99995,
            // count as meeting the threshold.
            get { return CompletionPercent + 0.0001 >= AdoptThresholdPercent; }
        }

        public FetLiveProgress Clone()
        {
            // Copies the lists into new ones, so changing the clone's conflicts or tips does not
            // touch the original.
            return new FetLiveProgress
            {
                WorkerIndex = WorkerIndex,
                TotalActivities = TotalActivities,
                CurrentPlaced = CurrentPlaced,
                HighestPlaced = HighestPlaced,
                SoftBrokenCount = SoftBrokenCount,
                SoftConflictsWeight = SoftConflictsWeight,
                ResultDirectory = ResultDirectory ?? string.Empty,
                StatusLine = StatusLine ?? string.Empty,
                TopConflicts = new List<string>(TopConflicts ?? new List<string>()),
                Tips = new List<string>(Tips ?? new List<string>())
            };
        }

        public void MergeBetter(FetLiveProgress other)
        {
            if (other == null)
            {
                return;
            }

            // The other snapshot is ignored only when it is lower on both the highest placed count
            // and completion. A tie or a better value on either measure lets it through.
            if (other.HighestPlaced < HighestPlaced &&
                other.CompletionPercent + 0.0001 < CompletionPercent)
            {
                return;
            }

            // Current counts and conflict weights come from the other snapshot, while
            // HighestPlaced keeps the larger of the two. A total of zero, blank text or empty
            // lists do not overwrite the values already held.
            WorkerIndex = other.WorkerIndex;
            if (other.TotalActivities > 0)
            {
                TotalActivities = other.TotalActivities;
            }

            CurrentPlaced = other.CurrentPlaced;
            HighestPlaced = Math.Max(HighestPlaced, other.HighestPlaced);
            SoftBrokenCount = other.SoftBrokenCount;
            SoftConflictsWeight = other.SoftConflictsWeight;
            if (!string.IsNullOrWhiteSpace(other.ResultDirectory))
            {
                ResultDirectory = other.ResultDirectory;
            }

            if (!string.IsNullOrWhiteSpace(other.StatusLine))
            {
                StatusLine = other.StatusLine;
            }

            if (other.TopConflicts != null && other.TopConflicts.Count > 0)
            {
                TopConflicts = new List<string>(other.TopConflicts);
            }

            if (other.Tips != null && other.Tips.Count > 0)
            {
                Tips = new List<string>(other.Tips);
            }
        }
    }

    /// <summary>Constraint statistics for a single solver run.</summary>
    public sealed class FetRunStatistics
    {
        public int AttemptIndex { get; set; }
        public bool Success { get; set; }
        public string ResultDirectory { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public int HardConstraintsTotal { get; set; }
        public int SoftConstraintsTotal { get; set; }
        public int HardBrokenCount { get; set; }
        public int SoftBrokenCount { get; set; }
        public double SoftConflictsWeight { get; set; }

        public double HardSatisfiedPercent
        {
            get
            {
                // With no hard constraints counted, the percentage reflects only success: 100 or
                // 0.
                if (HardConstraintsTotal <= 0)
                {
                    return Success ? 100.0 : 0.0;
                }

                // Example: 10 hard constraints with 3 broken give 70. More broken than total is
                // clamped to 0 instead of going negative.
                int satisfied = Math.Max(0, HardConstraintsTotal - HardBrokenCount);
                return 100.0 * satisfied / HardConstraintsTotal;
            }
        }

        public double SoftSatisfiedPercent
        {
            get
            {
                if (SoftConstraintsTotal <= 0)
                {
                    return Success ? 100.0 : 0.0;
                }

                int satisfied = Math.Max(0, SoftConstraintsTotal - SoftBrokenCount);
                return 100.0 * satisfied / SoftConstraintsTotal;
            }
        }

        public string FormatForDialog()
        {
            StringBuilder sb = new StringBuilder();
            // A failed run shows only the header and its message, or a default text when the
            // message is blank.
            sb.AppendLine("الجدول رقم " + AttemptIndex + (Success ? " ✓" : " ✗"));
            if (!Success)
            {
                sb.AppendLine(string.IsNullOrWhiteSpace(Message) ? "فشل التوليد." : Message.Trim());
                return sb.ToString().TrimEnd();
            }

            // Percentages and weights use the invariant culture with up to two decimals, so the
            // decimal separator does not change with the user's locale.
            sb.AppendLine("القيود الصلبة: " + HardConstraintsTotal + "  |  المكسورة: " + HardBrokenCount + "  |  نسبة الرضا: " + HardSatisfiedPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%");
            sb.AppendLine("القيود اللينة: " + SoftConstraintsTotal + "  |  المكسورة: " + SoftBrokenCount + "  |  نسبة الرضا: " + SoftSatisfiedPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%");
            sb.AppendLine("مجموع أوزان التعارضات اللينة: " + SoftConflictsWeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString().TrimEnd();
        }
    }
}
