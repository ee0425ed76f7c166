using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        private sealed partial class GenerationResult
        {
            /// <summary>
            /// Factory methods cover failure, user cancellation and success, and each gives a
            /// non-null cell list. A blank failure message is replaced by a default failure text.
            /// </summary>
            public static GenerationResult Failed(string message) => new GenerationResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(message) ? "فشل توليد الجدول." : message,
                Cells = new List<TimetableCell>()
            };

            /// <summary>
            /// A cancelled result keeps any partial cells; an explicit directory wins, otherwise it
            /// takes the live progress directory, or null when there is no live progress.
            /// </summary>
            public static GenerationResult CreateCancelled(FetLiveProgress live = null, List<TimetableCell> cells = null, string resultDirectory = null) => new GenerationResult
            {
                Success = false,
                Cancelled = true,
                Message = "تم إيقاف التوليد بواسطة المستخدم.",
                StatisticsMessage = FetStatisticsService.FormatStopReport(live),
                Cells = cells ?? new List<TimetableCell>(),
                ResultDirectory = resultDirectory ?? (live != null ? live.ResultDirectory : null),
                LiveProgress = live
            };

            /// <summary>
            /// A null list becomes empty, so callers can enumerate Cells without a check.
            /// </summary>
            public static GenerationResult Completed(List<TimetableCell> cells, string resultDirectory, string message, string statisticsMessage = null) => new GenerationResult
            {
                Success = true,
                Message = message,
                StatisticsMessage = statisticsMessage,
                Cells = cells ?? new List<TimetableCell>(),
                ResultDirectory = resultDirectory
            };

            public string StatisticsMessage { get; private set; }
            public List<TimetableCell> Cells { get; private set; }
            public string ResultDirectory { get; private set; }
            public FetLiveProgress LiveProgress { get; private set; }
        }
    }
}
