/*
 * Edits a table of weekly hours per level and subject, and a separate set of grouping settings, in
 * two panels of one page that a mode flag switches between. On navigation the table is loaded from
 * CurriculumService and one level's subjects are copied into row objects shown in two grids. Row
 * edits flow back into the table through change notifications, and level or mode switches write
 * the current rows back before reloading. The grouping panel works on a settings object from
 * FacilityService and redraws its radio buttons under a guard flag, so the Checked handlers ignore
 * the page's own updates. Nothing is persisted until a save or reset button runs.
 */
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class CurriculumPage : PageBase
    {
        private enum CurMode { Curriculum, Tefwij }

        /// <summary>
        /// Indexed as [level, subject]; stays null until OnNavigatedTo or a reset, and most
        /// curriculum methods return early while it is null.
        /// </summary>
        private CurriculumEntry[,] _table;
        /// <summary>
        /// Zero-based level whose rows are in the grids; every write-back uses it, so it must still
        /// name the old level when rows are saved.
        /// </summary>
        private int _levelIndex;
        /// <summary>
        /// Grouping settings being edited; null until navigation or a switch to grouping mode loads
        /// them.
        /// </summary>
        private TefwijSettings _tefwij;
        /// <summary>
        /// True while code sets radio buttons itself, so the Checked handlers return without
        /// treating those changes as user input.
        /// </summary>
        private bool _tefwijUpdating;
        private CurMode _mode = CurMode.Curriculum;
        private readonly ObservableCollection<CurriculumRow> _rowsLeft = new ObservableCollection<CurriculumRow>();
        private readonly ObservableCollection<CurriculumRow> _rowsRight = new ObservableCollection<CurriculumRow>();
        /// <summary>
        /// Filled in order by the constructor, so element i is the chip for zero-based level i.
        /// </summary>
        private readonly Button[] _levelButtons = new Button[SchoolConstants.LevelCount];

        public override string PageTitle => "المقرر والتفويج";
        public override string PageSubtitle => "مقرر المستويات وتفويج الإعلام الآلي والتربية التشكيلية";

        public CurriculumPage()
        {
            InitializeComponent();
            GridLeft.ItemsSource = _rowsLeft;
            GridRight.ItemsSource = _rowsRight;
            _levelButtons[0] = Level1Btn;
            _levelButtons[1] = Level2Btn;
            _levelButtons[2] = Level3Btn;
            _levelButtons[3] = Level4Btn;
            ApplyModeUi();
        }

        /// <summary>
        /// Can run before navigation; OnNavigatedTo then reloads the settings and, since the mode
        /// stays Tefwij, redraws that panel.
        /// </summary>
        public void ShowTefwijMode()
        {
            SetMode(CurMode.Tefwij);
        }

        public override void OnNavigatedTo()
        {
            // Reloading replaces any unsaved in-memory edits with the stored table.
            _table = CurriculumService.Load();
            // Clamps a stale index back to the first level.
            if (_levelIndex < 0 || _levelIndex >= SchoolConstants.LevelCount)
                _levelIndex = 0;
            LoadLevel(_levelIndex);
            HighlightLevelChips();
            _tefwij = FacilityService.LoadTefwijSettings();
            if (_mode == CurMode.Tefwij)
                RefreshTefwijOptions();
        }

        private void ModeCurriculumBtn_Click(object sender, RoutedEventArgs e)
        {
            SetMode(CurMode.Curriculum);
        }

        private void ModeTefwijBtn_Click(object sender, RoutedEventArgs e)
        {
            SetMode(CurMode.Tefwij);
        }

        /// <summary>
        /// Entering grouping mode reloads the settings from storage, so unsaved grouping edits are
        /// dropped. Returning to curriculum mode flushes the rows into the table and rebuilds them,
        /// but only once a table exists.
        /// </summary>
        private void SetMode(CurMode mode)
        {
            _mode = mode;
            ApplyModeUi();
            if (_mode == CurMode.Tefwij)
            {
                _tefwij = FacilityService.LoadTefwijSettings();
                RefreshTefwijOptions();
            }
            else if (_table != null)
            {
                SaveCurrentLevelToTable();
                LoadLevel(_levelIndex);
                HighlightLevelChips();
            }
        }

        /// <summary>
        /// Only one panel is visible at a time; the active mode's button gets the first brush pair
        /// and the other button the second.
        /// </summary>
        private void ApplyModeUi()
        {
            var active = new SolidColorBrush(Color.FromRgb(0xFE, 0xF3, 0xC7));
            var activeTxt = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
            var idle = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
            var idleTxt = new SolidColorBrush(Color.FromRgb(0x0C, 0x4A, 0x6E));
            if (_mode == CurMode.Curriculum)
            {
                ModeCurriculumBtn.Background = active;
                ModeCurriculumBtn.Foreground = activeTxt;
                ModeTefwijBtn.Background = idle;
                ModeTefwijBtn.Foreground = idleTxt;
                ModeTitleText.Text = "مقرر المستويات";
                ModeHintText.Text = "ساعات الدرس والأعمال الموجهة والتطبيقية والاستدراك";
            }
            else
            {
                ModeTefwijBtn.Background = active;
                ModeTefwijBtn.Foreground = activeTxt;
                ModeCurriculumBtn.Background = idle;
                ModeCurriculumBtn.Foreground = idleTxt;
                ModeTitleText.Text = "تفويج الإعلام الآلي";
                ModeHintText.Text = "إسناد INFO / ART وطريقة تفويج الحصص الفرعية";
            }
            CurriculumPanel.Visibility = _mode == CurMode.Curriculum ? Visibility.Visible : Visibility.Collapsed;
            TefwijPanel.Visibility = _mode == CurMode.Tefwij ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LevelChip_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The chip's Tag must hold the zero-based level as a numeric string; any other sender
            // or tag is ignored.
            if (btn == null || !(btn.Tag is string tag) || !int.TryParse(tag, out int lvl))
                return;
            if (_table == null || lvl < 0 || lvl >= SchoolConstants.LevelCount)
                return;
            if (lvl == _levelIndex)
                return;
            // Saving must come before _levelIndex changes, or the old level's rows would be
            // written into the new level.
            SaveCurrentLevelToTable();
            _levelIndex = lvl;
            LoadLevel(_levelIndex);
            HighlightLevelChips();
        }

        private void HighlightLevelChips()
        {
            var on = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            var onTxt = Brushes.White;
            var off = new SolidColorBrush(Color.FromRgb(0xFE, 0xF3, 0xC7));
            var offTxt = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
            for (int i = 0; i < _levelButtons.Length; i++)
            {
                bool active = i == _levelIndex;
                _levelButtons[i].Background = active ? on : off;
                _levelButtons[i].Foreground = active ? onTxt : offTxt;
            }
	            LevelNameText.Text = SchoolConstants.LevelNames[_levelIndex];
		        }
        /// <summary>
        /// Also sets _levelIndex, and detaches the old rows before building new ones, so stale rows
        /// cannot write into the table.
        /// </summary>
        private void LoadLevel(int level)
        {
            if (_table == null)
                return;
            _levelIndex = level;
            ClearRows(_rowsLeft);
            ClearRows(_rowsRight);
	            // Subjects with index 0 to 6 fill the left grid and the rest the right. With
	            // eleven subjects, for example, the left grid gets seven rows and the right gets
	            // four.
	            int split = 7;
	            for (int s = 0; s < SchoolConstants.SubjectCount; s++)
	            {
	                var entry = _table[level, s];
	                var row = new CurriculumRow
	                {
	                    SubjectIndex = s,
	                    SubjectName = SchoolConstants.SubjectNames[s],
	                    NbCr = entry.NbCr,
	                    NbTd = entry.NbTd,
	                    NbTp = entry.NbTp,
	                    HasRattrapage = entry.HasRattrapage,
	                    Coef = entry.Coef
	                };
	                // This handler is what pushes hour and checkbox edits back into the table.
	                row.PropertyChanged += CurriculumRow_PropertyChanged;
	                if (s < split)
	                    _rowsLeft.Add(row);
	                else
	                    _rowsRight.Add(row);
	            }
	            RefreshTotalFromTable();
	        }
	        private void ClearRows(ObservableCollection<CurriculumRow> rows)
        {
            foreach (var row in rows)
                row.PropertyChanged -= CurriculumRow_PropertyChanged;
            rows.Clear();
        }

        /// <summary>
        /// Left then right, so each subject of the level appears exactly once.
        /// </summary>
        private System.Collections.Generic.IEnumerable<CurriculumRow> AllRows()
        {
            return _rowsLeft.Concat(_rowsRight);
        }

        private void CurriculumRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Coef edits do not trigger this. They reach the table only on the next
            // SaveCurrentLevelToTable, which runs on another edit, a level or mode switch, or a save.
            if (e.PropertyName == "NbCr" || e.PropertyName == "NbTd" || e.PropertyName == "NbTp" || e.PropertyName == "HasRattrapage")
            {
                // Writes every row of the level, not only the edited one, and the total is then
                // recomputed from the table, so the total reflects the stored values.
                SaveCurrentLevelToTable();
                RefreshTotalFromTable();
            }
        }
        /// <summary>
        /// Copies each row into the entry at the current level and the row's SubjectIndex; other
        /// levels are untouched.
        /// </summary>
        private void SaveCurrentLevelToTable()
        {
            if (_table == null)
                return;
            foreach (var row in AllRows())
            {
	                var entry = _table[_levelIndex, row.SubjectIndex];
	                entry.NbCr = row.NbCr;
	                entry.NbTd = row.NbTd;
	                entry.NbTp = row.NbTp;
	                entry.HasRattrapage = row.HasRattrapage;
	                entry.Coef = row.Coef;
            }
        }

        private void RattrapageCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentLevelToTable();
            RefreshTotalFromTable();
        }

        /// <summary>
        /// Reads the table rather than the rows, so callers save the rows first to keep the total
        /// current.
        /// </summary>
        private void RefreshTotalFromTable()
        {
            if (_table == null)
                return;
            TotalText.Text = CurriculumService.LevelWeeklyTotalText(_table, _levelIndex);
        }

        private void SaveCurriculumButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentLevelToTable();
            CurriculumService.Save(_table);
            RefreshTotalFromTable();
            ZensalixDialog.Show("تم حفظ المقرر.", "حصة", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (ZensalixDialog.Show("اعتماد مقرر الوزارة لجميع المستويات؟", "حصة",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Rebuilds every level from the defaults and saves at once, discarding unsaved edits;
            // the current level index is kept.
            _table = CurriculumService.CreateEmpty();
            CurriculumService.ApplyDefault(_table);
            CurriculumService.Save(_table);
            LoadLevel(_levelIndex);
            HighlightLevelChips();
            ZensalixDialog.Show("تم اعتماد مقرر الوزارة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        /// <summary>
        /// Redraws the grouping panel from _tefwij after normalizing it against the curriculum. The
        /// try/finally makes sure the guard is cleared even if a call throws, otherwise the
        /// handlers would stop responding.
        /// </summary>
        private void RefreshTefwijOptions()
        {
            if (_tefwij == null)
                _tefwij = FacilityService.LoadTefwijSettings();
            // Runs before any control is set, so the radios show the settings as adjusted to the
            // current curriculum.
            FacilityService.NormalizeTefwijAgainstCurriculum(_tefwij);
            _tefwijUpdating = true;
            try
            {
                InfoGroupes.IsChecked = _tefwij.InfoAssignment == 0;
                InfoSous.IsChecked = _tefwij.InfoAssignment == 1;
                ArtGroupes.IsChecked = _tefwij.ArtAssignment == 0;
	                ArtSous.IsChecked = _tefwij.ArtAssignment == 1;

	                bool infoSous = _tefwij.InfoAssignment == 1;
	                // The grouping choices only matter when informatics uses sub-groups
	                // (assignment 1).
	                GroupingPanel.Visibility = infoSous ? Visibility.Visible : Visibility.Collapsed;
                bool twoHourOk = FacilityService.InfoSousGroupesAllowed();
                if (twoHourOk)
                {
                    SubHint.Text =
                        "أعمال موجهة الفرنسية والإنجليزية في نفس الحصة لكل فوج عندما لا تُفوَّج مع الإعلام. تفويج الإعلام مع أ.م. الفرنسية/الإنجليزية: كتلة واحدة (ساعتان متتاليتان) تبدأ بالفرنسية أو بالإنجليزية ثم اللغة المعاكسة، من ص1 أو ص3 أو م1 أو م2. تفويج الإعلام مع التربية الفنية: كتلة واحدة أسبوعياً كأعمال الرابعة، للمستوى بساعتين لكلتا المادتين.";
                }
                else
                {
                    SubHint.Text = "لا يمكن تفعيل التفويج الفرعي للإعلام الآلي إلا إذا كان هناك مستوى واحد على الأقل بساعتين في المقرر";
                }

                // Art sub-grouping leaves a single grouping option and sets TdGrouping to 2 in
                // memory. Otherwise a value of 1 selects the Lib option and any other value, 0 or
                // 2, shows FrEn.
                if (_tefwij.ArtAssignment == 1)
                {
                    GroupingFrEn.Visibility = Visibility.Collapsed;
                    GroupingLib.Visibility = Visibility.Collapsed;
                    GroupingArt.Visibility = Visibility.Visible;
                    GroupingArt.IsChecked = true;
                    _tefwij.TdGrouping = 2;
                }
                else
                {
                    GroupingFrEn.Visibility = Visibility.Visible;
                    GroupingLib.Visibility = Visibility.Visible;
                    GroupingArt.Visibility = Visibility.Collapsed;
                    if (_tefwij.TdGrouping == 1)
                        GroupingLib.IsChecked = true;
                    else
                        GroupingFrEn.IsChecked = true;
                }
                SummaryText.Text = FacilityService.TefwijSummary(_tefwij);
            }
            finally
            {
                _tefwijUpdating = false;
            }
        }

        /// <summary>
        /// Sub-groups are refused when FacilityService reports them not allowed. In that case both
        /// assignments fall back to 0 and the panel is redrawn. Leaving sub-groups also resets the
        /// art assignment to 0, since art sub-grouping depends on it.
        /// </summary>
        private void InfoAssign_Checked(object sender, RoutedEventArgs e)
        {
            if (_tefwijUpdating || _tefwij == null) return;
            if (InfoSous.IsChecked == true && !FacilityService.InfoSousGroupesAllowed())
            {
                ZensalixDialog.Show(
                    "لا يمكن تفعيل التفويج الفرعي للإعلام الآلي إلا إذا كان هناك مستوى واحد على الأقل بساعتين في المقرر",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                // The guard keeps this programmatic check from re-entering the handler.
                _tefwijUpdating = true;
                InfoGroupes.IsChecked = true;
                _tefwijUpdating = false;
                _tefwij.InfoAssignment = 0;
                _tefwij.ArtAssignment = 0;
                RefreshTefwijOptions();
                return;
            }
            _tefwij.InfoAssignment = InfoSous.IsChecked == true ? 1 : 0;
            if (_tefwij.InfoAssignment != 1)
                _tefwij.ArtAssignment = 0;
            RefreshTefwijOptions();
        }

        /// <summary>
        /// Art sub-grouping is accepted only while informatics uses sub-groups and FacilityService
        /// allows it. A refused choice is undone by re-checking ArtGroupes under the guard.
        /// </summary>
        private void ArtAssign_Checked(object sender, RoutedEventArgs e)
        {
            if (_tefwijUpdating || _tefwij == null) return;
            // Here the selection is reverted without changing _tefwij or redrawing.
            if (_tefwij.InfoAssignment != 1)
            {
                _tefwijUpdating = true;
                ArtGroupes.IsChecked = true;
                _tefwijUpdating = false;
                return;
            }
            if (ArtSous.IsChecked == true && !FacilityService.InfoArtTefwijAllowed())
            {
                ZensalixDialog.Show(
                    "لا يمكن تفويج الإعلام الآلي مع التربية الفنية إلا إذا كان للمستوى المعني ساعتان في المقرر لكلتا المادتين (وليس ساعة واحدة)",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                _tefwijUpdating = true;
                ArtGroupes.IsChecked = true;
                _tefwijUpdating = false;
                _tefwij.ArtAssignment = 0;
                RefreshTefwijOptions();
                return;
            }
            _tefwij.ArtAssignment = ArtSous.IsChecked == true ? 1 : 0;
            RefreshTefwijOptions();
        }

        /// <summary>
        /// Reads the grouping radios into TdGrouping only while the grouping panel is visible;
        /// otherwise the stored value is saved unchanged. The order Art, then Lib, then FrEn gives
        /// 2, 1 or 0.
        /// </summary>
        private void SaveTefwijButton_Click(object sender, RoutedEventArgs e)
        {
            if (_tefwij == null)
                return;
            if (GroupingPanel.Visibility == Visibility.Visible)
            {
                if (GroupingArt.IsChecked == true && GroupingArt.Visibility == Visibility.Visible)
                    _tefwij.TdGrouping = 2;
                else if (GroupingLib.IsChecked == true)
                    _tefwij.TdGrouping = 1;
                else
                    _tefwij.TdGrouping = 0;
            }
            FacilityService.SaveTefwijSettings(_tefwij);
	            // Reloading after the save makes the panel show the settings as they were stored.
	            _tefwij = FacilityService.LoadTefwijSettings();
	            RefreshTefwijOptions();
	            ZensalixDialog.Show("تم حفظ إعدادات التفويج.", "حصة", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// One subject's editable hours for the shown level. It is bound to the grids and copied to
        /// and from the table entries by the page.
        /// </summary>
        private class CurriculumRow : INotifyPropertyChanged
        {
            private int _nbCr;
            private int _nbTd;
            private int _nbTp;
            private int _coef;
            private bool _hasRattrapage;

            public int SubjectIndex { get; set; }
            public string SubjectName { get; set; }

            public int NbCr
            {
                get => _nbCr;
                set
                {
                    _nbCr = value;
                    OnPropertyChanged();
                    // Each hour setter also signals TotalText so its cell refreshes. The signal is
                    // raised even when the value is unchanged, which makes the page write the rows
                    // back again.
                    OnPropertyChanged(nameof(TotalText));
                }
            }

            public int NbTd
            {
                get => _nbTd;
                set
                {
                    _nbTd = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TotalText));
                }
            }

            public int NbTp
            {
                get => _nbTp;
                set
                {
                    _nbTp = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TotalText));
                }
            }

            public bool HasRattrapage
            {
                get => _hasRattrapage;
                set
                {
                    _hasRattrapage = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TotalText));
                }
            }

            public int Coef
            {
                get => _coef;
                set
                {
                    _coef = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Sum of the three hour counts. For example 3 + 1 + 2 gives "6"; HasRattrapage and
            /// Coef do not count.
            /// </summary>
            public string TotalText => (NbCr + NbTd + NbTp).ToString();

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
