/*
 * Lets the user edit a schedule configuration and then mark, per day and hour, which study slots
 * are recorded as blocks for chosen school levels. The page has two modes. Settings copies a
 * ScheduleConfig into controls, writes each edit back into it, regenerates its hours through
 * ScheduleService.RebuildHours and redraws a preview. Times builds morning and evening toggle
 * grids over the config's active days and hours through TimeSlotGridBuilder. Each mode switch
 * reloads the config from ScheduleService.Load, replacing the object that preview edits went into.
 * The _loading flag is raised while controls are filled, and nothing is persisted except by the
 * two save buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Helpers;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class SchedulePage : PageBase
    {
        /// <summary>
        /// Selects which of the two panels is visible and which data each mode switch reloads.
        /// </summary>
        private enum SchedMode { Settings, Times }

        /// <summary>
        /// Mutated in place by ApplySettingsFromUi and read by both modes; replaced on navigation
        /// and on every mode switch.
        /// </summary>
        private ScheduleConfig _config;
        /// <summary>
        /// Re-entrancy guard so a level chip click cannot start a second selection update while one
        /// is in progress.
        /// </summary>
        private bool _updatingLevelChips;
        private SchedMode _mode = SchedMode.Settings;
        /// <summary>
        /// True while LoadSettingsIntoUi fills controls, so the change handlers return early
        /// instead of writing half-loaded values back into the config.
        /// </summary>
        private bool _loading;


        public override string PageTitle
        {
            get { return "الحصص والأوقات"; }
        }

        public override string PageSubtitle
        {
            get { return "إعداد الحصص الدراسية وتحديد الأوقات المسموحة والمحظورة"; }
        }

        /// <summary>
        /// Indexed by day position and filled by LoadSettingsIntoUi; ApplySettingsFromUi reads only
        /// the entries that are not null.
        /// </summary>
        private readonly CheckBox[] _dayChecks = new CheckBox[7];
        /// <summary>
        /// Block entries toggled in place by the grid callbacks; reloaded when entering Times mode,
        /// so unsaved toggles are lost on a switch, and written only by SaveTimesButton_Click.
        /// </summary>
        private List<TimeSlot> _blocks = new List<TimeSlot>();
        /// <summary>
        /// Day columns and hour rows of the Times grids, with break hours already removed;
        /// UpdateTimesStats multiplies their counts.
        /// </summary>
        private List<string> _days = new List<string>();
        private List<ScheduleHour> _morning = new List<ScheduleHour>();
        private List<ScheduleHour> _evening = new List<ScheduleHour>();
        /// <summary>
        /// Labels for level indices 0 to 3 used by SelectedLevelsLabel; any index beyond this array
        /// is skipped there.
        /// </summary>
        private static readonly string[] LevelOrdinals = new[] { "الأولى", "الثانية", "الثالثة", "الرابعة" };
        /// <summary>
        /// Levels that Times toggles apply to; all start selected, and OnLevelChipClick never
        /// leaves every entry false.
        /// </summary>
        private readonly bool[] _selectedLevels = { true, true, true, true };

        public SchedulePage()
        {
            InitializeComponent();
            // Styles the mode buttons and panels for the default Settings mode before any data has
            // been loaded.
            ApplyModeUi();
        }

        /// <summary>
        /// Entry point for opening the page straight in Times mode; SetMode loads the config and
        /// blocks itself.
        /// </summary>
        public void ShowTimesMode()
        {
            SetMode(SchedMode.Times);
        }

        /// <summary>
        /// Reloads config and blocks, then fills the Settings controls and preview under _loading;
        /// the Times grids are rebuilt only if the page is already in Times mode, after the flag is
        /// cleared.
        /// </summary>
        public override void OnNavigatedTo()
        {
            _loading = true;
            try
            {
                _config = ScheduleService.Load();
                _blocks = TimeConstraintsService.LoadStudyBlocks();
                LoadSettingsIntoUi();
                RebuildPreview();
            }
            finally { _loading = false; }

            if (_mode == SchedMode.Times) RebuildTimesGrids();
        }

        # region Mode selector

        private void ModeSettingsBtn_Click(object sender, RoutedEventArgs e) => SetMode(SchedMode.Settings);
        private void ModeTimesBtn_Click(object sender, RoutedEventArgs e) => SetMode(SchedMode.Times);

        /// <summary>
        /// The Times branch reloads both config and blocks; the Settings branch reloads only the
        /// config and refills the controls under _loading, so the handlers don't fire during the
        /// fill.
        /// </summary>
        private void SetMode(SchedMode mode)
        {
            _mode = mode;
            ApplyModeUi();
            if (_mode == SchedMode.Times)
            {
                _config = ScheduleService.Load();
                _blocks = TimeConstraintsService.LoadStudyBlocks();
                RebuildTimesGrids();
            }
            else
            {
                _loading = true;
                try
                {
                    _config = ScheduleService.Load();
                    LoadSettingsIntoUi();
                    RebuildPreview();
                }
                finally { _loading = false; }
            }
        }

        /// <summary>
        /// Active and idle buttons share a foreground and differ only in background. FitToViewport
        /// runs last so the height constraint follows the new mode.
        /// </summary>
        private void ApplyModeUi()
        {
            var activeBg = new SolidColorBrush(Color.FromRgb(0xCC, 0xFB, 0xF1));
            var activeFg = new SolidColorBrush(Color.FromRgb(0x13, 0x4E, 0x4A));
            var idleBg = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));
            var idleFg = new SolidColorBrush(Color.FromRgb(0x13, 0x4E, 0x4A));

            if (_mode == SchedMode.Settings)
            {
                ModeSettingsBtn.Background = activeBg;
                ModeSettingsBtn.Foreground = activeFg;
                ModeTimesBtn.Background = idleBg;
                ModeTimesBtn.Foreground = idleFg;
                ModeTitleText.Text = "إعداد الحصص";
                ModeHintText.Text = "فترات · مدة · أيام — الكل في شاشة واحدة";
            }
            else
            {
                ModeTimesBtn.Background = activeBg;
                ModeTimesBtn.Foreground = activeFg;
                ModeSettingsBtn.Background = idleBg;
                ModeSettingsBtn.Foreground = idleFg;
                ModeTitleText.Text = "أوقات الدراسة";
                ModeHintText.Text = "حدد المستويات ثم انقر للتبديل: مسموح / محظور";
            }

            SettingsPanel.Visibility = _mode == SchedMode.Settings ? Visibility.Visible : Visibility.Collapsed;
            TimesPanel.Visibility = _mode == SchedMode.Times ? Visibility.Visible : Visibility.Collapsed;

            FitToViewport();
        }

        /// <summary>
        /// Only Times mode pins the page height; in Settings mode the page keeps its natural
        /// height.
        /// </summary>
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_mode == SchedMode.Times)
                FitToViewport();
        }

        /// <summary>
        /// In Times mode Root is sized to the nearest ScrollViewer so the grids fit without outer
        /// scrolling: a 600 viewport gives Height and MaxHeight 598, while a 150 viewport gives
        /// Height 220 but MaxHeight 148, and WPF's MaxHeight wins. With no ScrollViewer or a
        /// viewport of 80 or less, earlier values stay.
        /// </summary>
        private void FitToViewport()
        {
            if (Root == null) return;
            if (_mode != SchedMode.Times)
            {
                // Clearing the local values returns Settings mode to the height set by layout.
                Root.ClearValue(FrameworkElement.HeightProperty);
                Root.ClearValue(FrameworkElement.MaxHeightProperty);
                return;
            }

            var scroll = FindAncestorScrollViewer(this);
            if (scroll != null && scroll.ViewportHeight > 80)
            {
                Root.Height = Math.Max(220, scroll.ViewportHeight - 2);
                Root.MaxHeight = scroll.ViewportHeight - 2;
            }
        }

        /// <summary>
        /// Walks visual parents starting with the element itself and returns the first
        /// ScrollViewer, or null when none is found, as when the page is not yet in a visual tree.
        /// </summary>
        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            for (var cur = start; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is ScrollViewer sv) return sv;
            }
            return null;
        }

        # endregion

        # region Settings tab

        /// <summary>
        /// Copies config values into the controls and rebuilds the day chips from scratch, one
        /// CheckBox per configured day wrapped in a Border; callers raise _loading so these
        /// assignments don't write back.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            MorningCount.Value = _config.MorningCount;
            EveningCount.Value = _config.EveningCount;
            SlotMinutes.Value = _config.SlotMinutes;
            MorningStart.Text = _config.MorningStart;
            EveningStart.Text = _config.EveningStart;
            LunchBreakCheck.IsChecked = _config.IncludeLunchBreak;

            DaysPanel.Children.Clear();
            for (int i = 0; i < _config.DayCount; i++)
            {
                bool on = _config.Days[i].Active;
                var dayColor = on
                    ? Color.FromRgb(0x0D, 0x94, 0x88)
                    : Color.FromRgb(0x94, 0xA3, 0xB8);

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = Cursors.Hand,
                    Background = SoftBrush(dayColor, on ? 0.18 : 0.10),
                    BorderBrush = SoftBrush(dayColor, on ? 0.60 : 0.28),
                    BorderThickness = new Thickness(1.2),
                    Tag = i
                };

                var chk = new CheckBox
                {
                    Content = _config.Days[i].Name,
                    IsChecked = on,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(on
                        ? Color.FromRgb(0x0F, 0x76, 0x6E)
                        : Color.FromRgb(0x64, 0x74, 0x8B)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Handlers are attached after IsChecked is set in the initializer, so building the
                // chip raises no change event.
                chk.Checked += DayCheck_Changed;
                chk.Unchecked += DayCheck_Changed;
                // Kept by index so ApplySettingsFromUi can read each day's state without walking
                // the chip tree.
                _dayChecks[i] = chk;

                chip.Child = chk;
                // A click on the chip outside the CheckBox flips it, which raises
                // DayCheck_Changed. Clicks whose source is the CheckBox are left to it so the
                // state is not flipped twice.
                chip.MouseLeftButtonUp += (s, e) =>
                {
                    if (e.OriginalSource is CheckBox) return;
                    chk.IsChecked = !(chk.IsChecked ?? false);
                    e.Handled = true;
                };

                DaysPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Restyles the chips, rebuilds hours into the in-memory config without saving, and redraws
        /// the preview.
        /// </summary>
        private void DayCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            SyncDayChipStyles();
            ApplySettingsFromUi(previewOnly: true);
            RebuildPreview();
        }

        /// <summary>
        /// Repeats the styling choice made in LoadSettingsIntoUi; each child is cast to Border
        /// because LoadSettingsIntoUi adds only Borders to DaysPanel.
        /// </summary>
        private void SyncDayChipStyles()
        {
            foreach (Border chip in DaysPanel.Children)
            {
                if (!(chip.Child is CheckBox chk)) continue;
                bool on = chk.IsChecked ?? false;
                var c = on
                    ? Color.FromRgb(0x0D, 0x94, 0x88)
                    : Color.FromRgb(0x94, 0xA3, 0xB8);

                chip.Background = SoftBrush(c, on ? 0.18 : 0.10);
                chip.BorderBrush = SoftBrush(c, on ? 0.60 : 0.28);
                chk.Foreground = new SolidColorBrush(on
                    ? Color.FromRgb(0x0F, 0x76, 0x6E)
                    : Color.FromRgb(0x64, 0x74, 0x8B));
            }
        }

        /// <summary>
        /// Shared handler for the numeric fields; it follows the same preview-only path as the text
        /// and lunch-break handlers.
        /// </summary>
        private void SettingsField_Changed(object sender,
            RoutedEventArgs e)
        {
            if (_loading) return;
            ApplySettingsFromUi(previewOnly: true);
            RebuildPreview();
        }

        private void SettingsText_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            ApplySettingsFromUi(previewOnly: true);
            RebuildPreview();
        }

        private void LunchBreakCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            ApplySettingsFromUi(previewOnly: true);
            RebuildPreview();
        }

        /// <summary>
        /// Writes the controls into _config, using 4, 4 and 60 for empty numbers and 08:00 or 14:00
        /// for blank start times. It then regenerates the hour list, and saves only when
        /// previewOnly is false. A null config leaves everything untouched.
        /// </summary>
        private void ApplySettingsFromUi(bool previewOnly)
        {
            if (_config == null) return;

            _config.MorningCount = (int)(MorningCount.Value ?? 4);
            _config.EveningCount = (int)(EveningCount.Value ?? 4);
            _config.SlotMinutes = (int)(SlotMinutes.Value ?? 60);
            _config.MorningStart = string.IsNullOrWhiteSpace(MorningStart.Text) ? "08:00" : MorningStart.Text.Trim();
            _config.EveningStart = string.IsNullOrWhiteSpace(EveningStart.Text) ? "14:00" : EveningStart.Text.Trim();
            _config.IncludeLunchBreak = LunchBreakCheck.IsChecked ?? false;

            // Only days that got a checkbox are updated; others keep their loaded Active value.
            for (int i = 0; i < _config.DayCount; i++)
            {
                if (_dayChecks[i] != null)
                    _config.Days[i].Active = _dayChecks[i].IsChecked ?? false;
            }

            ScheduleService.RebuildHours(_config);
            if (!previewOnly)
                ScheduleService.Save(_config);
        }

        /// <summary>
        /// Shows the active non-break hours in a grid of at most four columns; 10 hours give 4
        /// columns and ceil(10/4) = 3 rows, with the last row holding two chips, while 3 hours give
        /// 3 columns and 1 row.
        /// </summary>
        private void RebuildPreview()
        {
            PreviewPanel.Children.Clear();
            if (_config == null || _config.HourCount == 0)
            {
                PreviewPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد حصص للمعاينة.",
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    Margin = new Thickness(4),
                    VerticalAlignment = VerticalAlignment.Center
                });
                return;
            }

            var study = new List<ScheduleHour>();
            for (int i = 0; i < _config.HourCount; i++)
            {
                var h = _config.Hours[i];
                if (h == null || !h.Active) continue;
                if (IsBreakHour(h)) continue;
                study.Add(h);
            }

            if (study.Count == 0)
            {
                PreviewPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد حصص نشطة للمعاينة.",
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    Margin = new Thickness(4)
                });
                return;
            }

            // شبكة موحّدة: كل الحصص في UniformGrid واحد (توزيع متساوٍ)
            var cols = Math.Min(4, study.Count);
            var rows = (int)Math.Ceiling(study.Count / (double)cols);
            PreviewPanel.Columns = cols;
            PreviewPanel.Rows = rows;
            foreach (var h in study)
            {
                // The colour and short label follow the period string; any period other than the
                // two known ones takes the third colour and its own raw text as label.
                var periodColor = h.Period == "صباحية"
                    ? Color.FromRgb(0x0D, 0x94, 0x88)
                    : h.Period == "مسائية"
                        ? Color.FromRgb(0xE1, 0x1D, 0x48)
                        : Color.FromRgb(0x02, 0x84, 0xC7);
                string periodLabel = h.Period == "صباحية" ? "صباح"
                                     : h.Period == "مسائية" ? "مساء"
                                     : h.Period ?? "";

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(3),
                    Background = SoftBrush(periodColor, 0.14),
                    BorderBrush = SoftBrush(periodColor, 0.45),
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // A single name is shown when the end name is missing or equal to the start,
                // otherwise the two are joined with a dash.
                string timeLabel = string.IsNullOrEmpty(h.EndName) || h.EndName == h.Name
                    ? h.Name
                    : h.Name + "–" + h.EndName;

                var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock
                {
                    Text = timeLabel,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = new SolidColorBrush(periodColor),
                    TextAlignment = TextAlignment.Center
                });
                sp.Children.Add(new TextBlock
                {
                    Text = periodLabel,
                    FontSize = 9,
                    Margin = new Thickness(0, 2, 0, 0),
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    TextAlignment = TextAlignment.Center
                });
                chip.Child = sp;

                PreviewPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// A null hour counts as a break so callers skip it; otherwise an exact ordinal match on
        /// either Period or Name marks a break.
        /// </summary>
        private static bool IsBreakHour(ScheduleHour h)
        {
            if (h == null) return true;
            if (string.Equals(h.Period, "استراحة", StringComparison.Ordinal)) return true;
            if (string.Equals(h.Name, "استراحة", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Persists the config with its rebuilt hours, then redraws the preview from them before
        /// confirming.
        /// </summary>
        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySettingsFromUi(previewOnly: false);
            RebuildPreview();
            ZensalixDialog.Show("تم حفظ إعدادات الحصص وإعادة بنائها.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        # endregion

        # region Times tab

        /// <summary>
        /// Derives the day columns and each period's active hours from the current config, dropping
        /// breaks. It hides the card of an empty period, then rebuilds the level chips, both grids,
        /// the counts and the page height.
        /// </summary>
        private void RebuildTimesGrids()
        {
            _days = TimeConstraintsService.ActiveDayNames(_config);
            _morning = TimeConstraintsService.ActiveHours(_config, "صباحية")
                .Where(h => !IsBreakHour(h)).ToList();
            _evening = TimeConstraintsService.ActiveHours(_config, "مسائية")
                .Where(h => !IsBreakHour(h)).ToList();

            MorningTimesCard.Visibility = _morning.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            EveningTimesCard.Visibility = _evening.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            MorningLabel.Text = "الفترة الصباحية  ·  " + _morning.Count + " حصة";
            EveningLabel.Text = "الفترة المسائية  ·  " + _evening.Count + " حصة";

            BuildLevelTargetChips();
            BuildTimesGrids(fill: true);
            UpdateTimesStats();
            FitToViewport();
        }

        /// <summary>
        /// Redraws cells and counts for a changed level selection or column without recomputing
        /// days and hours.
        /// </summary>
        private void RefreshGridsOnly()
        {
            BuildTimesGrids(fill: true);
            UpdateTimesStats();
        }

        /// <summary>
        /// Builds each grid with three callbacks: one asks whether a cell has a block entry for the
        /// selected levels, one toggles it and refreshes the counts, and one inverts a whole day
        /// column. Levels are read when each callback runs, so a selection change shows after the
        /// next rebuild.
        /// </summary>
        private void BuildTimesGrids(bool fill)
        {
            TimeSlotGridBuilder.Build(
                MorningGrid, _days, _morning,
                (d, h) => TimeConstraintsService.HasTimeSlotForLevels(_blocks, d, h, SelectedLevelIndices()),
                (d, h) =>
                {
                    TimeConstraintsService.ToggleTimeSlotForLevels(_blocks, d, h, SelectedLevelIndices());
                    UpdateTimesStats();
                },
                fill,
                day => InvertDayColumn(day, _morning));

            TimeSlotGridBuilder.Build(
                EveningGrid, _days, _evening,
                (d, h) => TimeConstraintsService.HasTimeSlotForLevels(_blocks, d, h, SelectedLevelIndices()),
                (d, h) =>
                {
                    TimeConstraintsService.ToggleTimeSlotForLevels(_blocks, d, h, SelectedLevelIndices());
                    UpdateTimesStats();
                },
                fill,
                day => InvertDayColumn(day, _evening));
        }

        /// <summary>
        /// Adds an all-levels chip with index -1 followed by one chip per level code, each styled
        /// from its selection flag, and updates the hint text to match.
        /// </summary>
        private void BuildLevelTargetChips()
        {
            if (LevelTargetsPanel == null) return;
            LevelTargetsPanel.Children.Clear();

            LevelTargetsPanel.Children.Add(MakeLevelChip("الكل", -1, AllLevelsSelected()));
            for (int i = 0; i < SchoolConstants.LevelCount; i++)
                LevelTargetsPanel.Children.Add(MakeLevelChip(SchoolConstants.LevelCodes[i], i, _selectedLevels[i]));

            if (LevelApplyHint != null)
                LevelApplyHint.Text = SelectedLevelsLabel();
        }

        /// <summary>
        /// The click handler captures levelIndex, so each chip reports its own level, and -1 stands
        /// for all levels.
        /// </summary>
        private Border MakeLevelChip(string text, int levelIndex, bool selected)
        {
            var accent = selected
                ? Color.FromRgb(0x0D, 0x94, 0x88)
                : Color.FromRgb(0x94, 0xA3, 0xB8);
            var chip = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 2),
                Cursor = Cursors.Hand,
                Background = SoftBrush(accent, selected ? 0.18 : 0.10),
                BorderBrush = SoftBrush(accent, selected ? 0.60 : 0.28),
                BorderThickness = new Thickness(1.2),
                Tag = levelIndex
            };
            chip.Child = new TextBlock
            {
                Text = text,
                FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(selected
                    ? Color.FromRgb(0x0F, 0x76, 0x6E)
                    : Color.FromRgb(0x64, 0x74, 0x8B))
            };
            chip.MouseLeftButtonUp += (s, e) =>
            {
                OnLevelChipClick(levelIndex);
                e.Handled = true;
            };
            return chip;
        }

        /// <summary>
        /// Index -1 selects every level; any other valid index flips that level but reverts the
        /// flip if no level would remain. With only level 2 selected, clicking it keeps it
        /// selected. The chips are then rebuilt from the flags and the grids redrawn.
        /// </summary>
        private void OnLevelChipClick(int levelIndex)
        {
            if (_updatingLevelChips) return;
            _updatingLevelChips = true;
            try
            {
                if (levelIndex < 0)
                {
                    for (int i = 0; i < _selectedLevels.Length; i++)
                        _selectedLevels[i] = true;
                }
                else if (levelIndex >= 0 && levelIndex < _selectedLevels.Length)
                {
                    _selectedLevels[levelIndex] = !_selectedLevels[levelIndex];
                    if (!_selectedLevels.Any(v => v))
                        _selectedLevels[levelIndex] = true;
                }
            }
            finally { _updatingLevelChips = false; }

            BuildLevelTargetChips();
            RefreshGridsOnly();
        }

        private bool AllLevelsSelected()
            => _selectedLevels.All(v => v);

        /// <summary>
        /// Returns the indices of set flags, falling back to every level index when none is set, so
        /// the block queries always receive at least one level.
        /// </summary>
        private List<int> SelectedLevelIndices()
        {
            var list = new List<int>();
            for (int i = 0; i < _selectedLevels.Length; i++)
                if (_selectedLevels[i]) list.Add(i);
            if (list.Count == 0)
                for (int i = 0; i < SchoolConstants.LevelCount; i++) list.Add(i);
            return list;
        }

        /// <summary>
        /// With levels 0 and 2 selected this returns the prefix followed by the first and third
        /// ordinals joined by " و"; a full selection or no readable ordinal gives the all-levels
        /// text.
        /// </summary>
        private string SelectedLevelsLabel()
        {
            var sel = SelectedLevelIndices();
            if (sel.Count >= SchoolConstants.LevelCount) return "يُطبَّق على كل المستويات";
            var names = sel.Where(i => i >= 0 && i < LevelOrdinals.Length)
                           .Select(i => LevelOrdinals[i]).ToList();
            if (names.Count == 0) return "يُطبَّق على كل المستويات";
            return "يُطبَّق على السنة " + string.Join(" و", names);
        }

        /// <summary>
        /// Total is days × (morning + evening hours), so 5 days with 4 and 4 hours give 40 cells.
        /// Cells with a block entry for the selected levels are counted as blocked, and the rest
        /// are counted as allowed.
        /// </summary>
        private void UpdateTimesStats()
        {
            var sel = SelectedLevelIndices();
            int total = _days.Count * (_morning.Count + _evening.Count);
            int blocked = 0;
            foreach (var h in _morning)
                foreach (var d in _days)
                    if (TimeConstraintsService.HasTimeSlotForLevels(_blocks, d, h.Name, sel)) blocked++;
            foreach (var h in _evening)
                foreach (var d in _days)
                    if (TimeConstraintsService.HasTimeSlotForLevels(_blocks, d, h.Name, sel)) blocked++;

            StatAllowed.Text = "مسموح: " + (total - blocked);
            StatBlocked.Text = "محظور: " + blocked;
        }

        /// <summary>
        /// If every hour of the day column already has an entry for the selected levels,
        /// SetPeriodSlots gets false for the whole column, otherwise true, so a mixed column is set
        /// uniformly and a fully marked one is cleared. Empty hours or a blank day do nothing.
        /// </summary>
        private void InvertDayColumn(string day, IList<ScheduleHour> hours)
        {
            if (hours == null || hours.Count == 0 || string.IsNullOrWhiteSpace(day)) return;
            var lvls = SelectedLevelIndices();

            bool allAllowed = true;
            foreach (var h in hours)
            {
                if (!TimeConstraintsService.HasTimeSlotForLevels(_blocks, day, h.Name, lvls))
                {
                    allAllowed = false;
                    break;
                }
            }

            var names = new List<string>();
            foreach (var h in hours)
                names.Add(h.Name);

            TimeConstraintsService.SetPeriodSlots(
                _blocks, new[] { day }, names, !allAllowed, lvls);
            RefreshGridsOnly();
        }

        /// <summary>
        /// The only place block edits are persisted; switching modes before this reloads the blocks
        /// and drops the edits.
        /// </summary>
        private void SaveTimesButton_Click(object sender, RoutedEventArgs e)
        {
            TimeConstraintsService.SaveStudyBlocks(_blocks);
            ZensalixDialog.Show("تم حفظ أوقات الدراسة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        # endregion

        /// <summary>
        /// Turns a 0–1 fraction into a clamped alpha byte over the same colour, so 0.18 gives
        /// (int)45.9 = 45 and values outside the range stop at 0 or 255.
        /// </summary>
        private static SolidColorBrush SoftBrush(Color color, double alpha)
        {
            return new SolidColorBrush(Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))),
                color.R, color.G, color.B));
        }
    }
}
