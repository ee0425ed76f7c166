/*
 * Builds the visual pieces of the timetable grid and handles printing and the busy/progress state
 * of the timetable page. Hour labels, lesson text and break rows are made as WPF elements and
 * added to TimetableGrid, either through Place or by setting Grid attached properties directly.
 * Lesson backgrounds come from a hash of the subject name that indexes parallel color palettes.
 * FormatCellText picks which cell fields to show from CurrentKind, shortening the subject first.
 * The print handlers copy the current cells, kind and layout on the UI thread, then pass a
 * file-writing delegate to CreateAndPrint, which runs it in the background between SetBusy(true)
 * and SetBusy(false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    /// <summary>
    /// صفحة الحصة: جدول المجموعات والأساتذة والقاعات.
    /// </summary>
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Light end of each subject palette entry, 14 colors. SubjectColorIndex takes its modulo
        /// from this array's length, and CreateSubjectGradient uses that same index on
        /// SubjectColorsDeep. Both arrays must therefore keep the same number of entries, or a
        /// valid index here could run past the end of the other.
        /// </summary>
        private static readonly Color[] SubjectColorsLight = new Color[]
        {
            Color.FromRgb(147, 197, 253),
            Color.FromRgb(94, 234, 212),
            Color.FromRgb(134, 239, 172),
            Color.FromRgb(252, 211, 77),
            Color.FromRgb(253, 186, 116),
            Color.FromRgb(253, 164, 175),
            Color.FromRgb(196, 181, 253),
            Color.FromRgb(165, 180, 252),
            Color.FromRgb(103, 232, 249),
            Color.FromRgb(190, 242, 100),
            Color.FromRgb(249, 168, 212),
            Color.FromRgb(252, 165, 165),
            Color.FromRgb(148, 163, 184),
            Color.FromRgb(110, 231, 183)
        };

        /// <summary>
        /// Deep end of each palette entry. Entry i pairs with SubjectColorsLight[i] to form one
        /// subject's gradient, so the order must match the light array.
        /// </summary>
        private static readonly Color[] SubjectColorsDeep = new Color[]
        {
            Color.FromRgb(59, 130, 246),
            Color.FromRgb(20, 184, 166),
            Color.FromRgb(34, 197, 94),
            Color.FromRgb(245, 158, 11),
            Color.FromRgb(249, 115, 22),
            Color.FromRgb(244, 63, 94),
            Color.FromRgb(139, 92, 246),
            Color.FromRgb(99, 102, 241),
            Color.FromRgb(6, 182, 212),
            Color.FromRgb(132, 204, 22),
            Color.FromRgb(236, 72, 153),
            Color.FromRgb(239, 68, 68),
            Color.FromRgb(100, 116, 139),
            Color.FromRgb(16, 185, 129)
        };

        /// <summary>
        /// Darker accent per palette entry, also 14 colors in the same order as the light and deep
        /// arrays. The same subject index picks matching colors from all three.
        /// </summary>
        private static readonly Color[] SubjectAccentColors = new Color[]
        {
            Color.FromRgb(29, 78, 216),
            Color.FromRgb(15, 118, 110),
            Color.FromRgb(21, 128, 61),
            Color.FromRgb(180, 83, 9),
            Color.FromRgb(194, 65, 12),
            Color.FromRgb(190, 18, 60),
            Color.FromRgb(109, 40, 217),
            Color.FromRgb(67, 56, 202),
            Color.FromRgb(14, 116, 144),
            Color.FromRgb(77, 124, 15),
            Color.FromRgb(190, 24, 93),
            Color.FromRgb(185, 28, 28),
            Color.FromRgb(51, 65, 85),
            Color.FromRgb(4, 120, 87)
        };

        /// <summary>
        /// Draws the time label for one grid cell. The start time is always shown in bold, and the
        /// end time is added below it only when end is not blank.
        /// </summary>
        private void AddHourCell(string start, string end, int row, int column)
        {
            // The fixed neutral gradient and border set hour cells apart from the subject-colored
            // lesson cells.
            Border hourBorder = new Border
            {
                Background = new LinearGradientBrush(
                    Color.FromRgb(248, 250, 252),
                    Color.FromRgb(226, 232, 240),
                    new Point(0, 0),
                    new Point(1, 1)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(1.5),
                Padding = new Thickness(3, 1, 3, 1)
            };

            StackPanel hourPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // LeftToRight flow keeps time text such as 08:00 in its normal order whatever the
            // surrounding flow direction is.
            hourPanel.Children.Add(new TextBlock
            {
                Text = start,
                FontWeight = FontWeights.Bold,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // A blank or null end leaves a single-line label. Nothing is added for it.
            if (!string.IsNullOrWhiteSpace(end))
            {
                hourPanel.Children.Add(new TextBlock
                {
                    Text = end,
                    FontSize = 8.5,
                    Margin = new Thickness(0, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            hourBorder.Child = hourPanel;
            // Place sets the row and column and then adds the border to TimetableGrid, so the cell
            // appears once this call returns.
            Place(hourBorder, row, column);
        }

        /// <summary>
        /// Builds the multi-line text of a lesson cell. The subject comes first when present,
        /// followed by the fields that matter for the current view. Group views show teacher and
        /// room together on one line, teacher views show group then room, and every other kind
        /// shows teacher then group. Blank fields are dropped rather than left as empty lines, so a
        /// cell with nothing set yields an empty string.
        /// </summary>
        private string FormatCellText(TimetableCell cell)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(cell.Subject))
            {
                lines.Add(ShortenSubjectLabel(cell.Subject));
            }

            // CurrentKind is read on every call, so the same cell formats differently after the
            // view changes.
            if (CurrentKind == TimetableKind.Group)
            {
                // سطر المجموعة: الأستاذ (القاعة)
                AddIfPresent(lines, CombineInline(cell.Teacher, cell.Room));
            }
            else if (CurrentKind == TimetableKind.Teacher)
            {
                // سطر الأستاذ: المجموعة ثم القاعة
                AddIfPresent(lines, cell.Students);
                AddIfPresent(lines, cell.Room);
            }
            else
            {
                // سطر القاعة: الأستاذ ثم المجموعة
                AddIfPresent(lines, cell.Teacher);
                AddIfPresent(lines, cell.Students);
            }

            // Lines are joined with the platform newline. For a group view with a subject, a
            // teacher and a room, this gives two lines: the shortened subject, then "teacher
            // (room)".
            return string.Join(Environment.NewLine, lines);
        }
        /// <summary>
        /// Shortens long subject names for the narrow grid cells. Null becomes empty and
        /// surrounding spaces are trimmed. The prefix rules run before the phrase rules, and each
        /// rule acts on the output of the one before it.
        /// </summary>
        private static string ShortenSubjectLabel(string subject)
        {
            string text = (subject ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return text;
            }

            // Each prefix appears in two spellings that differ only in the first letter, so both
            // written forms map to the same short label.
            text = ReplacePrefix(text, "أعمال موجهة", "أ م");
            text = ReplacePrefix(text, "اعمال موجهة", "أ م");
            text = ReplacePrefix(text, "أعمال تطبيقية", "أ ت");
            text = ReplacePrefix(text, "اعمال تطبيقية", "أ ت");
            // The phrase rules also come in two forms, with and without a space after the
            // conjunction, so either spacing is shortened.
            text = ReplacePhrase(text, "علوم الطبيعة والحياة", "علوم ط");
            text = ReplacePhrase(text, "علوم الطبيعة و الحياة", "علوم ط");

            return text;
        }

        /// <summary>
        /// Replaces a leading prefix with a short label and keeps what follows. The match ignores
        /// case with ordinal comparison, and text that does not start with the prefix comes back
        /// unchanged.
        /// </summary>
        private static string ReplacePrefix(string text, string prefix, string shortLabel)
        {
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }

            // Spaces after the prefix are dropped and exactly one space is put back. If nothing
            // follows the prefix, only the short label is returned, with no trailing space.
            string rest = text.Substring(prefix.Length).TrimStart();
            return string.IsNullOrEmpty(rest) ? shortLabel : shortLabel + " " + rest;
        }

        /// <summary>
        /// Replaces only the first occurrence of phrase anywhere in the text, with an ordinal,
        /// case-insensitive search. Empty text or an empty phrase returns the text untouched.
        /// </summary>
        private static string ReplacePhrase(string text, string phrase, string shortLabel)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(phrase))
            {
                return text;
            }

            int index = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return text;
            }

            // Rebuilds the string as the part before the match, then the short label, then the
            // remainder after the matched length, so later occurrences stay as they are.
            return text.Substring(0, index) + shortLabel + text.Substring(index + phrase.Length);
        }
        /// <summary>
        /// Adds value only when it has non-whitespace content. This keeps blank teacher, room or
        /// group fields from producing empty lines in FormatCellText.
        /// </summary>
        private static void AddIfPresent(ICollection<string> values, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Joins two trimmed parts as "main (secondary)". When either part is missing the other is
        /// returned alone, and when both are missing the result is an empty string.
        /// </summary>
        private static string CombineInline(string mainText, string secondaryText)
        {
            string main = (mainText ?? string.Empty).Trim();
            string secondary = (secondaryText ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(main))
            {
                return secondary;
            }

            if (string.IsNullOrWhiteSpace(secondary))
            {
                return main;
            }

            return main + " (" + secondary + ")";
        }

        /// <summary>
        /// Maps a subject name to a stable palette index in the range 0 to 13, so the same subject
        /// always gets the same color. The loop is the usual multiply-by-31 string hash, starting
        /// at 17. Unchecked lets the product wrap on overflow instead of throwing.
        /// </summary>
        private static int SubjectColorIndex(string subject)
        {
            unchecked
            {
                int hash = 17;
                string value = subject ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    // Example: for the subject "A", hash = 17 * 31 + 65 = 592, and 592 % 14 = 4.
                    // For null or empty text the hash stays 17, and 17 % 14 = 3.
                    hash = hash * 31 + value[i];
                }

                // Masking with int.MaxValue clears the sign bit, so a hash that wrapped negative
                // still gives a non-negative remainder.
                return (hash & int.MaxValue) % SubjectColorsLight.Length;
            }
        }

        /// <summary>
        /// Builds a diagonal gradient for a lesson cell from the palette pair at colorIndex. The
        /// index is expected in 0 to 13, as returned by SubjectColorIndex.
        /// </summary>
        private static Brush CreateSubjectGradient(int colorIndex)
        {
            Color lightStart = SubjectColorsLight[colorIndex];
            Color deepEnd = SubjectColorsDeep[colorIndex];

            // Example: light color (252,211,77) blended 42% toward white gives (253,229,151). The
            // byte casts truncate the fractions.
            Color midColor = BlendWithWhite(lightStart, 0.42);
            Color startColor = lightStart;
            Color endColor = deepEnd;

            // Stops run from the whitened tint at the top-left corner, to the plain light color at
            // 45%, to the deep color at the bottom-right corner.
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(midColor, 0),
                    new GradientStop(startColor, 0.45),
                    new GradientStop(endColor, 1)
                }
            };

            return brush;
        }

        private static Brush CreateEmptyCellGradient()
        {
            return new LinearGradientBrush(
                Color.FromRgb(250, 251, 253),
                Color.FromRgb(241, 245, 249),
                new Point(0, 0),
                new Point(1, 1));
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction, which is clamped to 0..1 first. At
        /// 0 the color is unchanged and at 1 it is pure white.
        /// </summary>
        private static Color BlendWithWhite(Color color, double whiteAmount)
        {
            whiteAmount = Math.Max(0, Math.Min(1, whiteAmount));
            return Color.FromRgb(
                (byte)(color.R + (255 - color.R) * whiteAmount),
                (byte)(color.G + (255 - color.G) * whiteAmount),
                (byte)(color.B + (255 - color.B) * whiteAmount));
        }

        /// <summary>
        /// Draws one thin bar across the whole row, from column 0 over columnCount columns. The bar
        /// separates the two parts of the day in the grid.
        /// </summary>
        private void AddBreakRow(int row, int columnCount)
        {
            Border breakBorder = new Border
            {
                Margin = new Thickness(1.5, 0, 1.5, 0),
                CornerRadius = new CornerRadius(4),
                ToolTip = "فاصل بين الفترة الصباحية والمسائية",
                Background = new LinearGradientBrush(
                    Color.FromRgb(226, 232, 240),
                    Color.FromRgb(203, 213, 225),
                    0)
            };
            Grid.SetRow(breakBorder, row);
            Grid.SetColumn(breakBorder, 0);
            Grid.SetColumnSpan(breakBorder, columnCount);
            TimetableGrid.Children.Add(breakBorder);
        }

        /// <summary>
        /// Common frame for lesson and empty cells. The border brush comes from the shared
        /// _normalCellBorder field, so every cell starts with the same outline.
        /// </summary>
        private Border CreateCellBorder(Brush background)
        {
            return new Border
            {
                Background = background,
                BorderBrush = _normalCellBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(1.5)
            };
        }

        private void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            TimetableGrid.Children.Add(element);
        }

        /// <summary>
        /// Switches the page to its empty-state panel and hides the grid and the group progress
        /// bar. It then forgets every cell reference and every pending selection, highlight, swap
        /// or action. Without this, a later click could act on borders from a grid that is no
        /// longer shown.
        /// </summary>
        private void ShowEmpty(string title, string hint)
        {
            TimetableGrid.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Visible;
            EmptyTitleText.Text = title;
            EmptyHintText.Text = hint;
            if (GroupProgressBar != null)
            {
                GroupProgressBar.Visibility = Visibility.Collapsed;
            }
            ApplyTimetableFrame(false);
            _lessonBorders.Clear();
            _slotBorders.Clear();
            _highlightedSubject = null;
            _swapSource = null;
            _swapEmptySlot = null;
            _selectedCell = null;
            _pendingCellAction = null;
        }

        /// <summary>
        /// Prints the timetable of the entity chosen in EntityCombo. With nothing selected it only
        /// shows an information dialog.
        /// </summary>
        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            string entity = EntityCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(entity))
            {
                ZensalixDialog.Show("اختر فوجاً أو أستاذاً أو قاعة للطباعة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Kind, a copy of the cells and the print layout are captured on the UI thread,
            // because the lambda runs on a background thread and should not read page state there.
            TimetableKind kind = CurrentKind;
            List<TimetableCell> cells = _cells.ToList();
            PrintTableLayout layout = CurrentPrintLayout;
            await CreateAndPrint(() => HtmlDirectPrintService.PrintTimetable(cells, kind, entity, layout));
        }

        private void PrintSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintSettingsDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                SetStatus("تم حفظ إعدادات الطباعة.", false);
            }
        }

        /// <summary>
        /// Prints every timetable of the current kind. An empty _cells collection stops it before
        /// any busy state is set.
        /// </summary>
        private async void PrintAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cells.Count == 0)
            {
                ZensalixDialog.Show("لا توجد جداول للطباعة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            TimetableKind kind = CurrentKind;
            List<TimetableCell> cells = _cells.ToList();
            PrintTableLayout layout = CurrentPrintLayout;
            await CreateAndPrint(() => HtmlDirectPrintService.PrintAllTimetables(cells, kind, layout));
        }

        /// <summary>
        /// Needs an existing timetable, because the vacant-room list is built from the current cell
        /// copy.
        /// </summary>
        private async void PrintVacantRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cells.Count == 0)
            {
                ZensalixDialog.Show("لا يوجد جدول مولَّد. ولّد الجدول أولاً ثم اطبع القاعات الشاغرة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            List<TimetableCell> cells = _cells.ToList();
            await CreateAndPrint(() => HtmlDirectPrintService.PrintVacantRooms(cells));
        }

        /// <summary>
        /// Reads the saved layout each time it is used. The handlers read it once before starting
        /// the background job.
        /// </summary>
        private static PrintTableLayout CurrentPrintLayout => PrintSettingsService.CurrentTableLayout();

        /// <summary>
        /// Runs a print-file writer off the UI thread and reports the outcome. A second call while
        /// _busy is set, or when EnsureCanPrint fails, returns quietly without changing any state.
        /// </summary>
        private async Task CreateAndPrint(Func<string> writer)
        {
            if (_busy)
            {
                return;
            }

            if (!EnsureCanPrint())
            {
                return;
            }

            SetBusy(true, "جاري تجهيز الطباعة...");
            try
            {
                AppPaths.EnsureWorkDirectories();
                // The writer must return the path of a file it created. A blank path, or a path
                // whose file does not exist, is turned into an exception so that it reaches the
                // same warning as any other failure.
                string path = await Task.Run(writer);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException("لم يتم تجهيز ملف الطباعة.");
                }

                SetStatus("تم فتح حوار الطباعة.", false);
            }
            catch (Exception ex)
            {
                ZensalixDialog.Show("تعذرت الطباعة: " + ex.Message, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus("فشلت الطباعة.", true);
            }
            finally
            {
                // Runs on success and on failure alike, so controls are enabled again and the
                // clock is stopped even when the writer throws.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Central switch for the page's busy state. It disables the controls that start or change
        /// work, and enables the stop buttons, while busy. The optional controls are null-checked
        /// before use.
        /// </summary>
        private void SetBusy(bool busy, string title = null)
        {
            _busy = busy;
            GenerateButton.IsEnabled = !busy;
            if (GenerateRaceButton != null)
            {
                GenerateRaceButton.IsEnabled = !busy;
            }
            if (StopGenerateButton != null)
            {
                StopGenerateButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                StopGenerateButton.IsEnabled = busy;
            }
            if (StopGenerateProgressButton != null)
            {
                StopGenerateProgressButton.IsEnabled = busy;
            }
            if (ImportFetButton != null)
            {
                ImportFetButton.IsEnabled = !busy;
            }
            if (ClearTimetableButton != null)
            {
                ClearTimetableButton.IsEnabled = !busy;
            }
            PrintButton.IsEnabled = !busy;
            PrintAllButton.IsEnabled = !busy;
            if (PrintVacantRoomsButton != null)
            {
                PrintVacantRoomsButton.IsEnabled = !busy;
            }
            if (ConfirmEditsButton != null)
            {
                // Confirm needs unsaved edits. Revert is also allowed when baseline cells exist
                // without unsaved edits.
                ConfirmEditsButton.IsEnabled = !busy && _editsDirty;
            }
            if (RevertEditsButton != null)
            {
                RevertEditsButton.IsEnabled = !busy && (_editsDirty || _baselineCells.Count > 0);
            }
            if (AdoptGenerationButton != null)
            {
                AdoptGenerationButton.IsEnabled = !busy;
            }
            if (DeleteGenerationButton != null)
            {
                DeleteGenerationButton.IsEnabled = !busy;
            }
            ViewCombo.IsEnabled = !busy;
            EntityCombo.IsEnabled = !busy;
            UpdateEntityNavButtons();
            if (PrintSettingsButton != null)
            {
                PrintSettingsButton.IsEnabled = !busy;
            }
            ProgressCard.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (busy && GroupProgressBar != null)
            {
                GroupProgressBar.Visibility = Visibility.Collapsed;
            }
            if (busy)
            {
                // A caller-supplied title is used for both the heading and the detail line.
                // Without a title, separate default texts are used for each.
                ProgressTitleText.Text = title ?? "جاري توليد الجدول...";
                ProgressDetailText.Text = UserTextFilter.Sanitize(title ?? "جاري التوليد في الخلفية؛ يمكنك إيقاف التوليد في أي وقت.");
                if (LivePercentText != null)
                {
                    LivePercentText.Text = "";
                }
                if (LiveStatsText != null)
                {
                    LiveStatsText.Text = "";
                }
                if (LiveConflictsText != null)
                {
                    LiveConflictsText.Text = "جاري جمع التعارضات...";
                }
                if (LiveTipsText != null)
                {
                    LiveTipsText.Text = FetStatisticsService.FormatLiveTips(null, 2);
                }
                _liveDetailsOpen = false;
                if (LiveDetailsPanel != null)
                {
                    LiveDetailsPanel.Visibility = Visibility.Collapsed;
                }
                if (LiveDetailsLink != null)
                {
                    LiveDetailsLink.Inlines.Clear();
                    LiveDetailsLink.Inlines.Add(new Run("إظهار التفاصيل"));
                }
                if (GenerationProgress != null)
                {
                    GenerationProgress.IsIndeterminate = true;
                    GenerationProgress.Value = 0;
                }
                // Clears the progress history, the best percent seen and the last-improvement
                // time, so a new run's chart and statistics do not mix with an earlier run.
                _progressHistory.Clear();
                _bestPercentSeen = 0;
                _lastImproveAt = TimeSpan.Zero;
                if (LastImproveText != null)
                {
                    LastImproveText.Text = "آخر تحسّن: —";
                }
                if (GenerationChartCanvas != null)
                {
                    GenerationChartCanvas.Children.Clear();
                }
                // The stopwatch restarts from zero and the timer updates the elapsed label while
                // busy. The else branch stops both.
                _stopwatch.Restart();
                ElapsedText.Text = "00:00";
                _elapsedTimer.Start();
            }
            else
            {
                StopChronometer();
            }
        }

        /// <summary>
        /// Stops the elapsed timer and the stopwatch if they are running, then writes the final
        /// elapsed time into the label.
        /// </summary>
        private void StopChronometer()
        {
            if (_elapsedTimer != null && _elapsedTimer.IsEnabled)
            {
                _elapsedTimer.Stop();
            }

            if (_stopwatch != null && _stopwatch.IsRunning)
            {
                _stopwatch.Stop();
            }

            if (ElapsedText != null)
            {
                ElapsedText.Text = FormatElapsed(_stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Shows the same sanitized detail both in the progress card and in the status line.
        /// </summary>
        private void SetProgress(string detail)
        {
            detail = UserTextFilter.Sanitize(detail ?? string.Empty);
            ProgressDetailText.Text = detail;
            StatusText.Text = detail;
        }

        /// <summary>
        /// Errors use a fixed red brush. Normal messages use the theme's muted text brush resource.
        /// </summary>
        private void SetStatus(string message, bool isError = false)
        {
            StatusText.Text = UserTextFilter.Sanitize(message ?? string.Empty);
            StatusText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(190, 55, 55))
                : (Brush)FindResource("ZensalixTextMutedBrush");
        }

        /// <summary>
        /// Minutes are not wrapped into hours: 65 minutes and 7 seconds gives "65:07".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            return ((int)elapsed.TotalMinutes).ToString("00") + ":" + elapsed.Seconds.ToString("00");
        }

        /// <summary>
        /// Groups the data kept for one lesson cell: its subjects, dash frame and action bar, day
        /// and hour names, seed cell, border brush and thickness, and the placeable and unsaved
        /// activity lists.
        /// </summary>
        private sealed class LessonCellInfo
        {
            public string[] Subjects;
            public Rectangle DashFrame;
            public FrameworkElement ActionBar;
            public string DayName;
            public string HourName;
            public TimetableCell Seed;
            public Brush BaseBorderBrush;
            public Thickness BaseBorderThickness;
            public List<UnplacedActivity> Placeable;
            public List<int> UnsavedActivityIds;
        }

        private sealed partial class GenerationResult
        {
            /// <summary>
            /// The private setters mean these flags and the message can be assigned only from
            /// inside GenerationResult.
            /// </summary>
            public bool Success { get; private set; }

            public bool Cancelled { get; private set; }

            public string Message { get; private set; }
        }
    }
}
