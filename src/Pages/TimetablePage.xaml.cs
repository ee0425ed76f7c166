/*
 * Loads saved timetable generations into the page and runs FET generation and FET result imports
 * in the background. Navigation and activation changes pick the cells to show: the active saved
 * generation first, then the timetable store. Every generation button goes through the same gates:
 * the busy flag, the engine check, a count prompt where one applies, and the room mode choice.
 * They then hand off to RunGenerationAsync, which owns the cancellation source, the busy state and
 * the live progress. A successful import or generation replaces _cells, clears manual edit state,
 * captures a new baseline and reloads the generations bar. The stop handler cancels the shared
 * token and kills engine processes, and RunGenerationAsync's finally block repeats that kill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using CheckBox = System.Windows.Controls.CheckBox;
using Color     = System.Windows.Media.Color;
using Brushes   = System.Windows.Media.Brushes;
using Point     = System.Windows.Point;
using Path      = System.IO.Path;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Ticks once a second on the UI thread while the timer runs; each tick shows the stopwatch
        /// time and records a progress sample.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Measures elapsed generation time, read by the timer tick and by the success status
        /// message after StopChronometer.
        /// </summary>
        private readonly Stopwatch _stopwatch = new();

        private readonly List<Border> _lessonBorders = new();
        private readonly List<Border> _slotBorders   = new();

        private readonly Brush _normalCellBorder     = new SolidColorBrush(Color.FromRgb(0xE2,0xE8,0xF0));
        private readonly Brush _highlightCellBorder  = new SolidColorBrush(Color.FromRgb(0x0F,0x17,0x2A));
        private readonly Brush _swapSourceBorder     = new SolidColorBrush(Color.FromRgb(0x7C,0x3A,0xED));
        private readonly Brush _swapCandidateBorder  = new SolidColorBrush(Color.FromRgb(0xF5,0x9E,0x0B));

        private bool _editsDirty;
        private TimetableCell?         _dragSeed;
        private TimetableCell?         _swapSource;
        private LessonCellInfo?        _swapEmptySlot;
        private LessonCellInfo?        _selectedCell;
        private Point                  _dragStartPoint;
        private bool                   _dragPending, _dragStarted;
        private string?                _pendingCellAction;
        /// <summary>
        /// The working timetable the page shows. Load, import and generation each replace the whole
        /// list rather than merging into it.
        /// </summary>
        private List<TimetableCell>    _cells = new();
        /// <summary>لقطة التوليد الأصلية من FET قبل أي تعديل يدوي.</summary>
        private List<TimetableCell>    _baselineCells = new();
        /// <summary>
        /// Generation summaries from TimetableGenerationStore; with one or none, the generations
        /// bar is hidden.
        /// </summary>
        private List<TimetableGenerationInfo> _generations = new();
        /// <summary>
        /// Holds the Index property of the chosen generation, not its position in _generations; it
        /// falls back to 0 when nothing is stored.
        /// </summary>
        private int    _selectedGenerationIndex = 0;
        /// <summary>
        /// Cleared at the start of every generation run, including continued ones.
        /// </summary>
        private readonly List<GenerationProgressSample> _progressHistory = new();
        /// <summary>
        /// _busy blocks new runs, imports and reloads on navigation while work is in progress.
        /// _pageLoaded lets RefreshActivationUi refresh entities only after the first navigation
        /// has loaded data.
        /// </summary>
        private bool   _busy, _pageLoaded;
        /// <summary>
        /// The result directory is set from the active generation, then from an import's picked
        /// folder and result, and from each successful generation.
        /// </summary>
        private string? _lastResultDirectory, _lastInputFile;
        private string? _highlightedSubject;
        /// <summary>
        /// One source per generation run; it is disposed and set to null in RunGenerationAsync's
        /// finally, which the stop handler's null check relies on.
        /// </summary>
        private CancellationTokenSource? _generateCts;
        /// <summary>
        /// The most recent statistics shown; RunGenerationAsync seeds it before the background work
        /// starts.
        /// </summary>
        private FetLiveProgress?       _lastLiveProgress;
        private UnplacedReport?        _unplacedReport;
        private bool                   _liveDetailsOpen;
        /// <summary>
        /// Best completion percent seen in the current run; a continued run starts from the
        /// snapshot's percent instead of 0.
        /// </summary>
        private double                 _bestPercentSeen;
        private TimeSpan               _lastImproveAt;
        private bool                   _groupHasMissing;
        /// <summary>
        /// Set by TryChooseRoomAssignMode before every generation; it is Fet unless the mobile
        /// group dialog picks something else.
        /// </summary>
        private RoomAssignMode         _roomAssignMode;
        private bool          _suppressEntityRefresh;
        private int           _unplacedBuildToken;
        private bool          _unplacedBuildQueued;

        /// <summary>حصص أُدرجت يدوياً ولم تُحفظ بعد في قاعدة البيانات.</summary>
        private readonly HashSet<int> _unsavedInsertedActivityIds = new();

        public override string PageTitle    => "جداول التوقيت";
        public override string PageSubtitle => string.Empty;

        /// <summary>
        /// The timer is created here rather than at the field because its tick handler reads named
        /// controls that exist only after InitializeComponent.
        /// </summary>
        public TimetablePage()
        {
            InitializeComponent();
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _elapsedTimer.Tick += (s, e) =>
            {
                ElapsedText.Text = FormatElapsed(_stopwatch.Elapsed);
                RecordProgressSample(force: false);
                UpdateLastImproveText();
            };
            // Index 0 is the group view, which is also CurrentKind's default arm for any other
            // index.
            ViewCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns early while busy so that reloading saved data cannot overwrite _cells during a
        /// generation or import. Data is loaded before _pageLoaded is set and before
        /// RefreshEntities builds the view from it.
        /// </summary>
        public override void OnNavigatedTo()
        {
            if (_busy) return;
            ApplyActivationViewLimits();
            LoadTimetableDataFast();
            _pageLoaded = true;
            RefreshEntities();
        }

        /// <summary>تحميل سريع للجداول المحفوظة — بدون Adopt.</summary>
        private void LoadTimetableDataFast()
        {
            // Any exception leaves the page with an empty cell list and an error status instead of
            // propagating out of navigation.
            try
            {
                _generations = TimetableGenerationStore.LoadSummaries()
                               ?? new List<TimetableGenerationInfo>();

                // The generation flagged active is preferred; failing that, the first summary;
                // with no summaries, the timetable store is used.
                var active = _generations.FirstOrDefault(g => g.IsActive)
                             ?? _generations.FirstOrDefault();

                if (active != null)
                {
                    _selectedGenerationIndex = active.Index;
                    // Summaries may arrive without cells, so they are loaded on demand and kept on
                    // the summary object. If this still yields none, the working list falls back
                    // to TimetableService.Load.
                    if (active.Cells == null || active.Cells.Count == 0)
                        active.Cells = TimetableGenerationStore.LoadGenerationCells(active.Index);
                    if (active.Cells != null && active.Cells.Count > 0)
                        _cells = TimetableEditService.CloneAll(active.Cells);
                    else
                        _cells = TimetableService.Load() ?? new List<TimetableCell>();
                    // A generation without a result directory keeps whatever directory was
                    // remembered before.
                    if (!string.IsNullOrWhiteSpace(active.ResultDirectory))
                        _lastResultDirectory = active.ResultDirectory;
                }
                else
                {
                    _selectedGenerationIndex = 0;
                    _cells = TimetableService.Load() ?? new List<TimetableCell>();
                }

                // The baseline is captured only when none exists yet and there is something to
                // capture. Returning to the page therefore keeps the baseline taken earlier in the
                // session.
                ResetManualEditState();
                if (_baselineCells.Count == 0 && _cells.Count > 0)
                    CaptureBaselineFromCurrent();

                // تحديث شريط الأجيال (خفيف)
                if (_generations.Count <= 1)
                {
                    // With one generation or none there is nothing to switch between, so the bar
                    // and its badges and stats are cleared.
                    if (GenerationsBar != null) GenerationsBar.Visibility = Visibility.Collapsed;
                    GenerationsBadgesPanel?.Children.Clear();
                    if (GenerationStatsText != null) GenerationStatsText.Text = string.Empty;
                }
                else
                {
                    if (GenerationsBar != null) GenerationsBar.Visibility = Visibility.Visible;
                    RebuildGenerationBadges();
                    UpdateGenerationStatsText();
                }

                UpdateEditButtons();

                // For example, 240 loaded cells give the status "240 lessons scheduled loaded";
                // zero cells give the "no saved results yet" message.
                var loadMsg = _cells.Count == 0
                    ? "لا توجد نتائج محفوظة بعد."
                    : "تم تحميل " + _cells.Count + " حصة مبرمجة.";
                SetStatus(loadMsg, false);
            }
            catch (Exception ex)
            {
                _cells = new List<TimetableCell>();
                SetStatus("تعذر تحميل الجداول: " + ex.Message, true);
            }
        }

        // ==================== View / Kind ====================

        private TimetableKind CurrentKind =>
            ViewCombo.SelectedIndex switch
            {
                1 => TimetableKind.Teacher,
                2 => TimetableKind.Room,
                _ => TimetableKind.Group
            };

        /// <summary>
        /// تعديل الحصص متاح لعرض الأفواج فقط وبعد التفعيل.
        /// </summary>
        private bool CanEditLessons => CurrentKind == TimetableKind.Group && ActivationService.IsActivated();

        /// <summary>يُستدعى بعد تثبيت التفعيل لتحديث قوائم العرض المقفلة.</summary>
        public void RefreshActivationUi()
        {
            // Called after activation is installed. Entities are rebuilt only once the page has
            // loaded data, because an earlier call would have no cells to show.
            ApplyActivationViewLimits();
            if (_pageLoaded)
                RefreshEntities();
        }

        private void ApplyActivationViewLimits()
        {
            // Without activation, the teacher and room view items are hidden. If one of them was
            // selected, the combo is forced back to the group view at index 0.
            bool on = ActivationService.IsActivated();
            if (ViewItemTeacher != null)
                ViewItemTeacher.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (ViewItemRoom != null)
                ViewItemRoom.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on && ViewCombo != null && ViewCombo.SelectedIndex != 0)
                ViewCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true at once when activated. Otherwise it returns whatever
        /// ActivationService.EnsureActivated decides, passing a callback that navigates the main
        /// window to Settings and reports true.
        /// </summary>
        private bool EnsureActivatedForSpecialViews()
        {
            if (ActivationService.IsActivated()) return true;
            return ActivationService.EnsureActivated(
                "جداول الأساتذة والقاعات",
                () =>
                {
                    (Window.GetWindow(this) as MainWindow)?.Navigate("Settings");
                    return true;
                });
        }

        /// <summary>
        /// Import runs in two background phases. Prepare reads the chosen file into a draft; the
        /// mapping dialog is then shown with the draft's rows; Adopt applies that same draft. Every
        /// failure path clears busy before its dialog and ends with a failure status.
        /// </summary>
        private async void ImportFet_Click(object sender, RoutedEventArgs e)
        {
            // Blocks imports during a generation, since both replace _cells and engine output.
            if (_busy)
            {
                ZensalixDialog.Show(
                    "التوليد قيد التنفيذ حالياً. انتظر انتهائه أو أوقفه أولاً.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var initialDir = ResolveFetImportStartDirectory();
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "استيراد من FET — اختر أي ملف XML من مجلد النتائج",
                Filter = "نتائج فيت XML (*_subgroups.xml;*_teachers.xml;*_activities.xml;*.xml)|*.xml|"
                       + "ملفات فيت (*.fet)|*.fet|"
                       + "كل الملفات (*.*)|*.*",
                CheckFileExists = true,
                RestoreDirectory = true,
                InitialDirectory = initialDir
            };
            // Closing the dialog or picking no file ends the import without changing state.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

            // The picked folder is remembered before confirmation, so it stays as the last result
            // directory even if the user declines.
            var pickedFolder = Path.GetDirectoryName(dlg.FileName);
            if (!string.IsNullOrWhiteSpace(pickedFolder) && Directory.Exists(pickedFolder))
                _lastResultDirectory = pickedFolder;

            var confirm = ZensalixDialog.Show(
                "سيتم استبدال الأفواج (عددها في كل مستوى) وقائمة الأساتذة والإسناد والقاعات الناقصة والجدول الحالي بنتائج فيت."
                + Environment.NewLine
                + "يكفي اختيار أي ملف XML من مجلد النتائج؛ تُقرأ بقية الملفات تلقائياً."
                + Environment.NewLine + Environment.NewLine
                + "بيانات المؤسسة الأخرى (الهاتف، الولاية) تبقى. متابعة؟",
                "حصة — استيراد من FET",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            SetBusy(true, "جاري قراءة ملف FET...");

            FetImportDraft? draft = null;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following SetBusy and
                // dialog calls need because they touch controls.
                draft = await Task.Run(() => FetImportService.Prepare(dlg.FileName))
                               .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ZensalixDialog.Show(
                    "تعذّر قراءة ملف FET:\n" + ex.Message,
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                SetStatus("فشل استيراد FET.", isError: true);
                return;
            }

            SetBusy(false);

            // A null draft and an unsuccessful draft are handled alike; only a non-null draft
            // supplies its own message.
            if (draft == null || !draft.Success)
            {
                ZensalixDialog.Show(
                    draft != null ? draft.Message : "تعذّرت قراءة الملف.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetStatus("فشل استيراد FET.", isError: true);
                return;
            }

            var mapDlg = new FetImportGroupMapDialog(
                draft.Rows,
                draft.SubjectRows,
                draft.DayRows,
                draft.HourRows)
            {
                Owner = Window.GetWindow(this)
            };

            // Any result other than true, including closing the window, cancels before Adopt runs,
            // so nothing has been replaced yet.
            if (mapDlg.ShowDialog() != true)
            {
                SetStatus("أُلغي استيراد FET.");
                return;
            }

            SetBusy(true, "جاري تبنّي بيانات FET...");

            FetImportResult? result = null;
            try
            {
                result = await Task.Run(() => FetImportService.Adopt(draft))
                               .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ZensalixDialog.Show(
                    "تعذّر الاستيراد:\n" + ex.Message,
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                SetStatus("فشل استيراد FET.", isError: true);
                return;
            }

            SetBusy(false);

            // As with Prepare, a null result falls back to a generic message.
            if (result == null || !result.Success)
            {
                ZensalixDialog.Show(
                    result != null ? result.Message : "فشل الاستيراد.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetStatus("فشل استيراد FET.", isError: true);
                return;
            }

            // A null cell list from a successful result becomes an empty timetable rather than a
            // null field.
            _cells = result.Cells ?? new List<TimetableCell>();
            // When the result names no FET file, the current project FET path is recorded as the
            // input.
            _lastInputFile = string.IsNullOrWhiteSpace(result.FetFile)
                ? AppPaths.CurrentFet
                : result.FetFile;
            _lastResultDirectory = result.ResultDirectory;
            // Manual edit state is reset before the baseline is captured, so the baseline reflects
            // the imported timetable and not earlier edits.
            ResetManualEditState();
            CaptureBaselineFromCurrent();
            LoadGenerationsUi();
            RefreshEntities();
            UpdateEditButtons();
            // The status bar gets the message on one line with newlines replaced by spaces; the
            // dialog below shows it in full.
            SetStatus(result.Message.Replace(Environment.NewLine, " "));

            ZensalixDialog.Show(
                result.Message,
                "حصة — تم الاستيراد",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Fresh sequential generation: asks for a count starting at 1, then the room mode, then
        /// runs locally.
        /// </summary>
        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                ZensalixDialog.Show("التوليد قيد التنفيذ حالياً. استخدم «إيقاف التوليد» لإلغائه.", "حصة",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!EnsureCanGenerate()) return;

            var count = AskGenerationCount(GenerateCountDialog.Mode.SequentialTables, defaultCount: 1);
            // A count of zero or less is how the dialog reports cancellation.
            if (count <= 0) return;            // المستخدم ألغى

            if (!TryChooseRoomAssignMode()) return;

            await RunGenerationAsync(count, useVps: false);
        }

        /// <summary>
        /// إكمال التوليد السابق: يبدأ من آخر مرحلة في output/last (بذرة، تفتيت، c2…) بدل البدء من الصفر.
        /// </summary>
        private async void ContinueGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                ZensalixDialog.Show("التوليد قيد التنفيذ حالياً. استخدم «إيقاف التوليد» لإلغائه.", "حصة",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The snapshot check comes before the engine check, so a missing snapshot is reported
            // even when the engine is also missing.
            if (!HasPreviousGenerationSnapshot())
            {
                ZensalixDialog.Info(
                    "لا توجد لقطة توليد سابقة لإكمالها. ابدأ بتوليد جديد أولاً.",
                    "حصة");
                return;
            }
            if (!EnsureCanGenerate()) return;
            if (!TryChooseRoomAssignMode()) return;
            // Continuing always produces one timetable and asks for no count.
            await RunGenerationAsync(timetableCount: 1, useVps: false, continuePrevious: true);
        }

        /// <summary>
        /// توليد متعدد جديد بذرة مختلفة لكل محاولة، والاكتفاء بأول جدول ناجح.
        /// </summary>
        private async void GenerateRaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                ZensalixDialog.Show("التوليد قيد التنفيذ حالياً. استخدم «إيقاف التوليد» لإلغائه.", "حصة",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!EnsureCanGenerate()) return;

            // Parallel seed mode suggests 4 concurrent attempts by default.
            var count = AskGenerationCount(GenerateCountDialog.Mode.ParallelSeeds, defaultCount: 4);
            if (count <= 0) return;

            if (!TryChooseRoomAssignMode()) return;

            await RunGenerationAsync(count, useVps: false, raceParallel: true);
        }

        /// <summary>
        /// متابعة توليد متوازٍ من لقطات آخر مرحلة (بذرة + تفتيت + C2…) حتى يكتمل.
        /// </summary>
        private async void ContinueRaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                ZensalixDialog.Show("التوليد قيد التنفيذ حالياً. استخدم «إيقاف التوليد» لإلغائه.", "حصة",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!HasPreviousGenerationSnapshot())
            {
                ZensalixDialog.Info(
                    "لا توجد لقطة توليد سابقة لإكمالها. ابدأ بتوليد متعدد أولاً.",
                    "حصة");
                return;
            }
            if (!EnsureCanGenerate()) return;

            var count = AskGenerationCount(GenerateCountDialog.Mode.ParallelSeeds, defaultCount: 4);
            if (count <= 0) return;

            if (!TryChooseRoomAssignMode()) return;

            // Parallel continuation: runs the requested number of seeds, with cleanup that keeps
            // the latest stage snapshots.
            await RunGenerationAsync(timetableCount: count, useVps: false, raceParallel: true, continuePrevious: true);
        }

        private bool EnsureCanGenerate()
        {
            // An empty or whitespace engine path means the engine cannot be started, so generation
            // is refused with a warning.
            if (string.IsNullOrWhiteSpace(FetRunnerService.FindFetExecutable()))
            {
                ZensalixDialog.Show(
                    "لم يتم العثور على محرك التوليد.\nأعد تثبيت البرنامج أو تواصل مع الدعم.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// اختيار طريقة تعيين القاعات في الأفواج المتنقلة: عبر فيت (يدقّ الحل ويبطئه) أو عبر البرنامج.
        /// إذا لم توجد أفواج متنقلة فلا يُعرض الاختيار ويبقى الافتراضي.
        /// </summary>
        private bool TryChooseRoomAssignMode()
        {
            // Reset on every call so that a previous run's choice never carries over. With no
            // mobile groups, the method returns true with Fet and shows no dialog.
            _roomAssignMode = RoomAssignMode.Fet;
            int mobiles = FacilityService.CountMobileGroups();
            if (mobiles <= 0) return true;

            var dlg = new MobileRoomAssignDialog { Owner = Window.GetWindow(this) };
            dlg.SetMobileCount(mobiles);
            // Declining the room mode dialog aborts the whole generation request.
            if (dlg.ShowDialog() != true) return false;

            _roomAssignMode = dlg.SelectedMode;
            return true;
        }

        private void GenerateHelp_Click(object sender, RoutedEventArgs e)
        {
            ZensalixDialog.Show(
                "توليد جدول جديد ببذرة عشوائية من الصفر." + Environment.NewLine + Environment.NewLine +
                "إذا وُجدت أفواج متنقلة (بدون قاعة ثابتة) يظهر اختيار:" + Environment.NewLine +
                "• عبر FET: المحرك يعيّن قاعة لكل حصة ولا ينتهي إلا بعد ذلك (أدق وأبطأ)." + Environment.NewLine +
                "• عبر البرنامج: لكل كتلة حصتين (ص1–ص2 ثم ص3–ص4 ومثلهما مساءً) " +
                "يأخذ المتنقل قاعة فوج في تربية بدنية، وإلا قاعة فوج في ط.ب فيزياء/علوم. " +
                "في يوم عطلة أستاذ الرياضة تُفضَّل ط.ب في كل الحصص، والعكس في يوم عطلة أساتذة العلوم والفيزياء.",
                "شرح — توليد", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void GenerateRaceHelp_Click(object sender, RoutedEventArgs e)
        {
            ZensalixDialog.Show(
                "توليد متعدد: عدة محاولات متوازية ببذور مختلفة، ويُعتمد أول جدول ناجح." + Environment.NewLine + Environment.NewLine +
                "إذا وُجدت أفواج متنقلة يظهر نفس اختيار تعيين القاعات:" + Environment.NewLine +
                "• عبر FET: كل محاولة تحل القاعات مع الأوقات (أبطأ)." + Environment.NewLine +
                "• عبر البرنامج: لكل كتلة حصتين (ص1–ص2 ثم ص3–ص4 ومثلهما مساءً) " +
                "يأخذ المتنقل قاعة فوج في تربية بدنية، وإلا قاعة فوج في ط.ب فيزياء/علوم. " +
                "في يوم عطلة أستاذ الرياضة تُفضَّل ط.ب في كل الحصص، والعكس في يوم عطلة أساتذة العلوم والفيزياء.",
                "شرح — توليد متعدد", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private bool EnsureCanPrint()
        {
            // Same pattern as EnsureEnsureActivatedForSpecialViews: the callback sends the user to
            // Settings, and the service decides the result.
            return ActivationService.EnsureActivatedForPrint(
                () =>
                {
                    (Window.GetWindow(this) as MainWindow)?.Navigate("Settings");
                    return true;
                });
        }

        /// <summary>
        /// A snapshot counts only if the highest stage directory exists and holds at least one
        /// placed activity. Any exception while probing counts as no snapshot.
        /// </summary>
        private static bool HasPreviousGenerationSnapshot()
        {
            try
            {
                var dir = FetRunnerService.FindHighestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet);
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
                return FetStatisticsService.CountPlacedActivities(dir, AppPaths.CurrentFet) > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared runner for every generation mode. Race takes precedence over VPS, and VPS over
        /// local sequential, both in the label and in the method chosen.
        /// </summary>
        private async Task RunGenerationAsync(int timetableCount, bool useVps, bool raceParallel = false, bool continuePrevious = false)
        {
            // Disposes any leftover source from an earlier run before creating this run's token.
            _generateCts?.Dispose();
            _generateCts = new CancellationTokenSource();
            var token = _generateCts.Token;

            // For example, race with count 4 and no continuation shows "parallel multi-generation
            // (4 seeds) — adopting first success...".
            var label = raceParallel
                ? (continuePrevious
                    ? "إكمال توليد متعدد (" + timetableCount + " بذور)..."
                    : "توليد متعدد متوازٍ (" + timetableCount + " بذور) — اعتماد أول نجاح...")
                : useVps
                    ? (timetableCount > 1
                        ? "جاري التوليد عبر VPS (" + timetableCount + " جداول)..."
                        : "جاري التوليد عبر VPS...")
                    : (continuePrevious
                        ? "إكمال التوليد السابق (بذرة جديدة)..."
                        : timetableCount > 1
                            ? "جاري التوليد المتعدد (" + timetableCount + " جداول)..."
                            : "جاري توليد الجدول (بذرة جديدة)...");
            // Engine processes left from an earlier run are killed before cleanup touches their
            // folders.
            FetRunnerService.KillAllFetProcesses();
            SetBusy(true, label);

            // Cleanup and the disk space check apply only to local runs; the VPS path skips both.
            if (!useVps)
            {
                try
                {
                    // Continuation keeps the latest stage snapshots and prunes only extra race
                    // runs, keeping 2 runs and 1 per stage. A fresh run clears the work area
                    // completely.
                    if (continuePrevious)
                    {
                        // اتركي آخر مرحلة (output/last) بلقطاتها إن وُجدت، وامسحي الفائض فقط
                        WorkCleanupService.Clean(keepGenerations: 0, keepRaceRuns: 2, keepRaceRunsPerStage: 1);
                    }
                    else
                    {
                        // شريط توليد جديد بذرة جديدة من الصفر: تنظيف كامل قبل الجولة
                        WorkCleanupService.PrepareForNewGeneration();
                    }
                }
                catch { /* لا تمنع التوليد إن فشل التنظيف */ }

                // Race mode is passed through because parallel attempts may need more space; on
                // failure the run stops before any progress state is touched.
                if (!WorkCleanupService.HasEnoughDiskSpace(raceParallel, out var diskMsg))
                {
                    SetBusy(false);
                    SetStatus(diskMsg, isError: true);
                    ZensalixDialog.Show(diskMsg, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // تهيئة الإحصائيات المتدرجة (تقديرية حتى اكتمال أول فحص)
            if (continuePrevious)
            {
                // Continuation starts from initial statistics and overlays the highest stage's
                // snapshot, so the progress shown begins where that stage stopped. For example, a
                // snapshot at 85% seeds _bestPercentSeen with 85.
                var resume = FetRunnerService.FindHighestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet);
                _lastLiveProgress = FetStatisticsService.CreateInitial(AppPaths.CurrentFet, 0);
                if (!string.IsNullOrWhiteSpace(resume))
                {
                    _lastLiveProgress = FetStatisticsService.ReadSnapshot(resume, AppPaths.CurrentFet, _lastLiveProgress);
                    _lastLiveProgress.ResultDirectory = resume;
                }
                _progressHistory.Clear();
                _bestPercentSeen = _lastLiveProgress.CompletionPercent;
                _lastImproveAt   = TimeSpan.Zero;
            }
            else
            {
                _lastLiveProgress = FetStatisticsService.CreateInitial(AppPaths.CurrentFet, 0);
                _progressHistory.Clear();
                _bestPercentSeen = 0;
                _lastImproveAt = TimeSpan.Zero;
            }
            // Applied before the background work so the panel shows starting numbers immediately.
            ApplyLiveProgress(_lastLiveProgress);

            // Progress<T> is created here on the UI thread, so its reports are posted back to that
            // thread's context.
            var progress     = new Progress<string>(text => SetProgress(text));
            var liveProgress = new Progress<FetLiveProgress>(s => ApplyLiveProgress(s));

            try
            {
                // Passing the token to Task.Run means a cancellation before the delegate starts
                // throws OperationCanceledException, which the catch below handles.
                var r = await Task.Run(() => raceParallel
                    ? GenerateTimetableRace(progress, liveProgress, token, continuePrevious, timetableCount)
                    : useVps
                        ? GenerateTimetableViaVps(progress, timetableCount: timetableCount, cancellationToken: token)
                        : GenerateTimetable(progress, liveProgress, timetableCount: timetableCount, cancellationToken: token), token);

                StopChronometer();

                // Cancellation is recognized either from the token or from the result's Cancelled
                // flag; the result, possibly null, goes to HandleStoppedGeneration.
                if (token.IsCancellationRequested || (r?.Cancelled ?? false))
                {
                    HandleStoppedGeneration(r);
                    return;
                }

                if (!r.Success)
                {
                    var msg = r.Message;
                    SetStatus(msg, isError: true);
                    ZensalixDialog.Show(msg, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // On success the new timetable replaces the working cells. Edit state is reset
                // before the baseline is captured, so the baseline is the generated timetable.
                _cells = r!.Cells;
                ResetManualEditState();
                CaptureBaselineFromCurrent();
                _lastInputFile     = AppPaths.CurrentFet;
                _lastResultDirectory = r.ResultDirectory;

                // Generation use is recorded with the activation service only after a successful,
                // uncancelled run.
                ActivationService.MarkTimetableGenerationUsed();
                LoadGenerationsUi();
                RefreshEntities();
                UpdateEditButtons();
                // Elapsed time is read after StopChronometer, so the message shows the final run
                // time.
                var ok = "اكتمل التوليد" + (useVps ? " عبر VPS" : raceParallel ? " المتعدد المتوازي" : "") +
                         " — " + _cells.Count + " حصة — الوقت: " + FormatElapsed(_stopwatch.Elapsed);
                SetStatus(ok);

                // The engine's statistics text is shown when present; otherwise a plain success
                // message.
                ZensalixDialog.Show(
                    string.IsNullOrWhiteSpace(r!.StatisticsMessage) ? "تم التوليد بنجاح." : r.StatisticsMessage,
                    "إحصائيات التوليد",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                StopChronometer();
                HandleStoppedGeneration(null);
            }
            catch (Exception ex)
            {
                StopChronometer();
                var err = "تعذر إكمال التوليد: " + ex.Message;
                SetStatus(err, isError: true);
                ZensalixDialog.Show(err, "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every outcome: engine processes are killed again, race folders are
                // cleared with errors ignored, busy is cleared, and the token source is released
                // and set to null.
                FetRunnerService.KillAllFetProcesses();
                try { WorkCleanupService.ClearAllRaceFolders(null); } catch { }
                SetBusy(false);
                _generateCts?.Dispose();
                _generateCts = null;
            }
        }

        /// <summary>
        /// Ignored unless a run is in progress with a live, uncancelled token source. After
        /// confirmation, both stop buttons are disabled so cancellation is requested only once.
        /// </summary>
        private async void StopGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_busy || _generateCts == null || _generateCts.IsCancellationRequested) return;
            var choice = ZensalixDialog.Show(
                "هل تريد إيقاف توليد الجداول؟" + Environment.NewLine +
                "سيتم حفظ لقطة لأفضل مرحلة وصل إليها المحرك، ويمكن اعتمادها إذا تجاوزت نسبة الإنجاز 90٪.",
                "تأكيد الإيقاف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes) return;

            if (ProgressTitleText != null)
                ProgressTitleText.Text = "سيتم إيقاف التوليد، يرجى الانتظار";
            SetProgress("سيتم إيقاف التوليد، يرجى الانتظار");

            if (StopGenerateButton != null)
                StopGenerateButton.IsEnabled = false;
            if (StopGenerateProgressButton != null)
                StopGenerateProgressButton.IsEnabled = false;

            // Errors from Cancel, such as a source already disposed by a finishing run, are
            // swallowed.
            try { _generateCts.Cancel(); }
            catch { /* تجاهل أخطاء الإلغاء */ }

            // Yields to the dispatcher so the "please wait" text renders before the process kill
            // starts.
            await Dispatcher.Yield();

            try
            {
                // Killing processes runs off the UI thread so waiting for them to end does not
                // freeze the window; the runner's finally repeats the kill anyway.
                await Task.Run(() =>
                {
                    FetRunnerService.KillAllFetProcesses();
                }).ConfigureAwait(true);
            }
            catch { /* تجاهل أخطاء الإنهاء */ }
        }
    }
}
