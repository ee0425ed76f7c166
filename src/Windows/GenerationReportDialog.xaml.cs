/*
 * Shows a report on a generation run and lets the user adopt its best stage. ShowReport creates
 * the dialog and calls Configure. Configure merges a FetLiveProgress snapshot with an optional
 * UnplacedReport into placed, total and missing counts and fills the texts, colours, chart and
 * collapsible sections. ShowReport then places the dialog over the main window, shows it modally
 * and returns AdoptRequested. The chart samples are kept in a field so the chart can be redrawn
 * whenever the canvas is resized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class GenerationReportDialog : Window
    {
        /// <summary>
        /// Toggle states for the details panel and the unplaced list. Configure resets both to
        /// closed.
        /// </summary>
        private bool _detailsOpen;
        private bool _unplacedOpen;
        /// <summary>
        /// Kept so ReportChartCanvas_SizeChanged can redraw with the same data. May be null.
        /// </summary>
        private IList<GenerationProgressSample> _chartSamples;

        /// <summary>
        /// True only when the dialog was closed with the Adopt button.
        /// </summary>
        public bool AdoptRequested { get; private set; }

        public GenerationReportDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before the dialog is shown. It resets every section, so calling it again
        /// rebuilds the whole report.
        /// </summary>
        public void Configure(
            FetLiveProgress progress,
            bool canAdopt,
            UnplacedReport unplaced = null,
            string title = null,
            IList<GenerationProgressSample> chartSamples = null,
            TimeSpan? sinceLastImprove = null)
        {
            DialogTitleText.Text = string.IsNullOrWhiteSpace(title) ? "تقرير التوليد" : title;

            // A null progress reads as 0%.
            double pct = progress != null ? progress.CompletionPercent : 0;
            PercentText.Text = pct.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            // The small tolerance lets values a hair under 90 count as high, for example 89.99995.
            // One of two colour sets is chosen from this flag.
            bool highPct = pct + 0.0001 >= 90.0;
            AccentBar.Background = new SolidColorBrush(highPct
                ? Color.FromRgb(0x05, 0x96, 0x69)
                : Color.FromRgb(0xD9, 0x77, 0x06));
            PercentText.Foreground = AccentBar.Background;
            PercentBadge.Background = new SolidColorBrush(highPct
                ? Color.FromRgb(0xEC, 0xFD, 0xF5)
                : Color.FromRgb(0xFF, 0xF7, 0xED));

            LastImproveText.Text = sinceLastImprove.HasValue
                ? "المدة منذ آخر تحسّن في النسبة: " + FormatElapsed(sinceLastImprove.Value)
                : "";
            LastImproveText.Visibility = sinceLastImprove.HasValue
                ? Visibility.Visible : Visibility.Collapsed;
            if (LastImproveBadge != null)
            {
                LastImproveBadge.Visibility = LastImproveText.Visibility;
            }

            _chartSamples = chartSamples;
            // Drawing is queued on the dispatcher rather than done immediately. The SizeChanged
            // handler redraws later resizes.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                GenerationProgressChart.Render(ReportChartCanvas, _chartSamples);
            }));

            // Takes the larger of the current and best counts. For example, current 180 and
            // highest 195 gives 195. The total comes from progress when it is positive, otherwise
            // from the unplaced report.
            int placed = progress != null
                ? Math.Max(progress.CurrentPlaced, progress.HighestPlaced)
                : 0;
            int total = progress != null && progress.TotalActivities > 0
                ? progress.TotalActivities
                : (unplaced != null ? unplaced.TotalActivities : 0);
            int missing;

            // The unplaced report's placed and total replace the progress figures in three cases:
            // no total is known, its placed count is within 2 of the progress count, or it is at
            // least as high. Progress 195 against report 194 gives 194. Progress 195 against
            // report 150 keeps 195.
            if (unplaced != null && unplaced.TotalActivities > 0 && unplaced.PlacedActivities > 0)
            {
                int unplacedTotal = unplaced.TotalActivities;
                int unplacedPlaced = unplaced.PlacedActivities;
                if (total <= 0 || Math.Abs(unplacedPlaced - placed) <= 2 || unplacedPlaced >= placed)
                {
                    if (unplacedTotal > 0)
                    {
                        total = unplacedTotal;
                    }

                    placed = unplacedPlaced;
                }
            }

            // Clamped so that a placed count above the total never gives a negative number.
            missing = Math.Max(0, total - placed);
            if (unplaced != null)
            {
                // The report's MissingActivities wins when it is within 2 of the computed value.
                // Otherwise, if the computed value is 0 and MissingCount is between 1 and 5,
                // MissingCount is used, so a small remainder is not shown as zero. For example,
                // total 300, placed 300 and MissingCount 3 show 3.
                if (unplaced.MissingActivities > 0 && Math.Abs(unplaced.MissingActivities - missing) <= 2)
                {
                    missing = unplaced.MissingActivities;
                }
                else if (missing == 0 && unplaced.MissingCount > 0 && unplaced.MissingCount <= 5)
                {
                    missing = unplaced.MissingCount;
                }
            }

            // A caller-supplied title switches the heading from "stopped" to "best stage
            // statistics".
            string place = string.IsNullOrWhiteSpace(title)
                ? "تم إيقاف التوليد."
                : "إحصائيات أفضل مرحلة.";
            place += Environment.NewLine;
            if (total > 0)
            {
                place += "الحصص الموضوعة: " + placed.ToString() + " من " + total.ToString();
            }
            else if (placed > 0)
            {
                place += "الحصص الموضوعة: " + placed.ToString();
            }
            else
            {
                place += "لم تُلتقط حصص بعد.";
            }

            // The worker line appears only for a positive index.
            if (progress != null && progress.WorkerIndex > 0)
            {
                place += Environment.NewLine + "أفضل عامل: " + progress.WorkerIndex.ToString();
            }

            if (progress != null)
            {
                place += Environment.NewLine + "القيود اللينة المكسورة: " + progress.SoftBrokenCount.ToString();
                place += Environment.NewLine + "وزن التعارضات: " + progress.SoftConflictsWeight.ToString("0.##", CultureInfo.InvariantCulture);
            }

            // The adopt hint depends only on canAdopt from the caller. The percentage is not
            // checked here.
            if (canAdopt)
            {
                place += Environment.NewLine + Environment.NewLine
                    + "نسبة الإنجاز تجاوزت 90٪ — يمكنك اعتماد أفضل مرحلة.";
            }

            StatsText.Text = place;
            UnplacedCountText.Text = "الحصص التي لم تُبرمج بعد: " + missing.ToString();

            var unplacedRows = unplaced != null ? unplaced.Rows : null;
            int missingFromRows = unplaced != null && unplaced.Activities != null
                ? unplaced.Activities.Count
                : 0;
            // The detailed list is used only when both Rows and Activities are non-empty.
            bool useUnplacedList = unplacedRows != null
                && unplacedRows.Count > 0
                && missingFromRows > 0;
            if (useUnplacedList)
            {
                // With a list available, the number of listed activities overrides every earlier
                // missing figure.
                missing = missingFromRows;
                UnplacedCountText.Text = "الحصص التي لم تُبرمج بعد: " + missing.ToString();
                if (total > 0 && placed > total)
                {
                    placed = Math.Max(0, total - missing);
                }
                else if (total > 0)
                {
                    placed = Math.Max(placed, Math.Max(0, total - missing));
                }

                if (total > 0)
                {
                    // Rebuilds the same lines as above, with placed shown as total minus missing.
                    // For example, total 300 and 12 listed activities give "288 of 300". Without a
                    // total, the earlier text stays.
                    StatsText.Text =
                        (string.IsNullOrWhiteSpace(title) ? "تم إيقاف التوليد." : "إحصائيات أفضل مرحلة.")
                        + Environment.NewLine
                        + "الحصص الموضوعة: " + Math.Max(0, total - missing).ToString()
                        + " من " + total.ToString()
                        + (progress != null && progress.WorkerIndex > 0
                            ? Environment.NewLine + "أفضل عامل: " + progress.WorkerIndex.ToString()
                            : "")
                        + (progress != null
                            ? Environment.NewLine + "القيود اللينة المكسورة: " + progress.SoftBrokenCount.ToString()
                              + Environment.NewLine + "وزن التعارضات: " + progress.SoftConflictsWeight.ToString("0.##", CultureInfo.InvariantCulture)
                            : "")
                        + (canAdopt
                            ? Environment.NewLine + Environment.NewLine
                              + "نسبة الإنجاز تجاوزت 90٪ — يمكنك اعتماد أفضل مرحلة."
                            : "");
                }
            }

            // The link block is shown whenever there is a list or a positive missing count, even
            // if the link cannot be clicked.
            UnplacedLinkBlock.Visibility = (useUnplacedList || missing > 0)
                ? Visibility.Visible
                : Visibility.Collapsed;
            UnplacedList.ItemsSource = useUnplacedList ? unplacedRows : null;
            _unplacedOpen = false;
            UnplacedBox.Visibility = Visibility.Collapsed;
            UnplacedEmptyText.Visibility = Visibility.Collapsed;
            UnplacedLink.Inlines.Clear();
            if (useUnplacedList)
            {
                // Shows the activity count and, when the row count differs, the row count too. For
                // example, 12 activities in 9 rows.
                var label = "إظهار قائمة الحصص غير المبرمجة (" + missingFromRows.ToString() + " حصة";
                if (unplacedRows.Count != missingFromRows)
                {
                    label += " في " + unplacedRows.Count.ToString() + " بنداً";
                }

                label += ")";
                UnplacedLink.Inlines.Add(new Run(label));
            }
            else if (missing > 0)
            {
                UnplacedLink.Inlines.Add(new Run("لا تتوفر قائمة تفصيلية حالياً — أعد فتح التفاصيل بعد لقطة أحدث"));
            }
            else
            {
                UnplacedLink.Inlines.Add(new Run("لا تتوفر قائمة تفصيلية حالياً"));
            }

            // The link is clickable only when the list exists. UnplacedLink_Click also checks
            // ItemsSource.
            UnplacedLink.IsEnabled = useUnplacedList;

            // Each conflict becomes a bullet line. A null or empty list gives the fallback
            // sentence.
            string conflicts = progress != null && progress.TopConflicts != null && progress.TopConflicts.Count > 0
                ? string.Join(Environment.NewLine, progress.TopConflicts.Select(c => "• " + c))
                : "لا توجد تعارضات بارزة في اللقطة الحالية.";
            ConflictsText.Text = conflicts;

            // Uses the progress tips when there are any, otherwise
            // FetStatisticsService.DefaultTips().
            IList<string> tips = progress != null && progress.Tips != null && progress.Tips.Count > 0
                ? progress.Tips
                : FetStatisticsService.DefaultTips();
            TipsText.Text = string.Join(Environment.NewLine, tips.Select(t => "• " + t));

            // Details always start collapsed, with the "show" label.
            _detailsOpen = false;
            DetailsPanel.Visibility = Visibility.Collapsed;
            DetailsLink.Inlines.Clear();
            DetailsLink.Inlines.Add(new Run("إظهار التفاصيل (التعارضات والنصائح)"));

            AdoptButton.Visibility = canAdopt
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Entry point. Returns true only when the user pressed Adopt.
        /// </summary>
        public static bool ShowReport(
            FetLiveProgress progress,
            bool canAdopt,
            UnplacedReport unplaced = null,
            string title = null,
            IList<GenerationProgressSample> chartSamples = null,
            TimeSpan? sinceLastImprove = null)
        {
            var dialog = new GenerationReportDialog();
            dialog.Configure(progress, canAdopt, unplaced, title, chartSamples, sinceLastImprove);
            var owner = Application.Current?.MainWindow;
            // Covers the main window's area when it is loaded and visible, with a minimum size of
            // 360 by 260. If PointToScreen throws, the dialog is centred on the owner instead.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                dialog.Owner = owner;
                try
                {
                    var origin = owner.PointToScreen(new Point(0, 0));
                    dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                    dialog.Left = origin.X;
                    dialog.Top = origin.Y;
                    dialog.Width = Math.Max(360, owner.ActualWidth);
                    dialog.Height = Math.Max(260, owner.ActualHeight);
                }
                catch
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            else
            {
                // With no usable main window, the dialog has no owner and opens centred on the
                // screen.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();
            return dialog.AdoptRequested;
        }

        private void UnplacedLink_Click(object sender, RoutedEventArgs e)
        {
            // Without a list nothing toggles. Once clicked, the label no longer shows the counts.
            if (UnplacedList.ItemsSource == null)
            {
                return;
            }

            _unplacedOpen = !_unplacedOpen;
            UnplacedBox.Visibility = _unplacedOpen ? Visibility.Visible : Visibility.Collapsed;
            UnplacedLink.Inlines.Clear();
            UnplacedLink.Inlines.Add(new Run(_unplacedOpen
                ? "إخفاء قائمة الحصص غير المبرمجة"
                : "إظهار قائمة الحصص غير المبرمجة"));
        }

        private void DetailsLink_Click(object sender, RoutedEventArgs e)
        {
            // Flips the panel and swaps the link text to match.
            _detailsOpen = !_detailsOpen;
            DetailsPanel.Visibility = _detailsOpen ? Visibility.Visible : Visibility.Collapsed;
            DetailsLink.Inlines.Clear();
            DetailsLink.Inlines.Add(new Run(_detailsOpen
                ? "إخفاء التفاصيل"
                : "إظهار التفاصيل (التعارضات والنصائح)"));
        }

        private void ReportChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws from the stored samples so the chart follows the canvas size.
            GenerationProgressChart.Render(ReportChartCanvas, _chartSamples);
        }

        /// <summary>
        /// Hours are not wrapped at 24: 26h 5m 3s gives "26:05:03". Under an hour the format is
        /// minutes and seconds: 75 seconds gives "01:15".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalHours >= 1.0)
            {
                return ((int)elapsed.TotalHours).ToString("00") + ":"
                    + elapsed.Minutes.ToString("00") + ":"
                    + elapsed.Seconds.ToString("00");
            }

            return elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
        }

        private void AdoptButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, so ShowReport returns true.
            AdoptRequested = true;
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            AdoptRequested = false;
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape behaves like Close, and ShowReport returns false.
                AdoptRequested = false;
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
