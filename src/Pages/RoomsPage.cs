/*
 * Runs a WPF page with three modes that share one set of loaded data: defining rooms per type from
 * prefix and count boxes, giving each school group a fixed teaching room, no room or a moving
 * status, and choosing a preferred room type for each special subject. LoadSharedData pulls rooms,
 * group-room assignments, timetable cells and groups from the services into fields that the define
 * and assign views read and change. SetMode and OnNavigatedTo decide which view is rebuilt from
 * those fields. Define-mode edits are saved straight to FacilityService, while assign-mode combo
 * changes stay in memory until the save or auto-assign button writes them, and the preferred-rooms
 * view reads and writes ExtraConstraintsService on its own. The _assignUiReady flag lets
 * define-mode changes force the assign grid to be rebuilt, and _updating keeps combo refills done
 * from code from being taken as user choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Padding = System.Windows.Thickness;

namespace Zensalix.Pages
{
    public partial class RoomsPage : PageBase
    {
        /// <summary>
        /// One color per room type index 0 to 4; TypeColor guards lookups by index and falls back
        /// to a fixed color outside that range, while BuildLegend and BuildTypeFields index it
        /// directly for 0 to 4.
        /// </summary>
        private static readonly Color[] TypeColors =
        {
            Color.FromRgb(47, 111, 237),
            Color.FromRgb(26, 166, 160),
            Color.FromRgb(107, 77, 230),
            Color.FromRgb(230, 126, 34),
            Color.FromRgb(46, 155, 87),
        };

        /// <summary>
        /// One tint per school level; BuildLevelAssignCard indexes this and LevelShortNames by
        /// level directly, so both need at least SchoolConstants.LevelCount entries, and each holds
        /// four here.
        /// </summary>
        private static readonly Color[] LevelColors =
        {
            Color.FromRgb(47, 111, 237),
            Color.FromRgb(26, 166, 160),
            Color.FromRgb(46, 155, 87),
            Color.FromRgb(230, 126, 34),
        };

        /// <summary>
        /// Header titles for the level columns of the assign grid, indexed by level alongside
        /// LevelColors.
        /// </summary>
        private static readonly string[] LevelShortNames =
        {
            "السنة الأولى",
            "السنة الثانية",
            "السنة الثالثة",
            "السنة الرابعة",
        };

        /// <summary>
        /// The prefix and count boxes of the define view, indexed by room type; BuildTypeFields
        /// fills them in the constructor, and PopulateDefineFields, SyncCountsFromRooms and
        /// ReadConfigsFromUi all expect every slot to be set.
        /// </summary>
        private readonly TextBox[] _prefixes = new TextBox[5];
        private readonly TextBox[] _counts = new TextBox[5];
        /// <summary>
        /// Every room combo shown in the assign grid; RebuildAssignRows clears and refills it, and
        /// RefreshAllCombos walks it to refresh labels and selections after each choice.
        /// </summary>
        private readonly List<ComboBox> _roomCombos = new List<ComboBox>();

        /// <summary>
        /// Working copies filled by LoadSharedData; the define and assign handlers change _rooms
        /// and _assigns in place and hand them to FacilityService to save.
        /// </summary>
        private List<Room> _rooms = new List<Room>();
        private List<GroupRoomAssign> _assigns = new List<GroupRoomAssign>();
        private List<TimetableCell> _timetableCells = new List<TimetableCell>();
        private List<SchoolGroup> _groups = new List<SchoolGroup>();

        /// <summary>
        /// Starts as Define, the enum's zero value, which matches the panels ApplyModeUi shows from
        /// the constructor.
        /// </summary>
        private RoomsMode _mode;
        /// <summary>
        /// True while combos are filled from code, so RoomCombo_SelectionChanged ignores the
        /// selection events that filling raises.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Set to false whenever room names or the room set change, so the next SetMode(Assign)
        /// rebuilds the grid even if the page is already in assign mode.
        /// </summary>
        private bool _assignUiReady;

        public override string PageTitle => "القاعات";

        public override string PageSubtitle => "تعريف القاعات وإسناد الأفواج والقاعات المفضلة للمواد";

        public RoomsPage()
        {
            // BuildTypeFields must run before any navigation, because PopulateDefineFields writes
            // into the _prefixes and _counts boxes it creates.
            InitializeComponent();
            BuildTypeFields();
            BuildLegend();
            ApplyModeUi();
        }

        /// <summary>فتح وضع الإسناد مباشرة.</summary>
        public void ShowAssignMode()
        {
            SetMode(RoomsMode.Assign);
        }

        public override void OnNavigatedTo()
        {
            // Data is reloaded and the define boxes refilled on every visit whatever the mode, so
            // they reflect changes made on other pages; after that only the visible assign or
            // preferred view is rebuilt.
            LoadSharedData();
            PopulateDefineFields();
            RefreshBadges();
            if (_mode == RoomsMode.Assign)
            {
                EnsureAssignUi(forceRebuild: true);
            }
            else if (_mode == RoomsMode.Preferred)
            {
                LoadPreferredRoomsUi();
            }
        }

        private void LoadSharedData()
        {
            _rooms = FacilityService.LoadRooms();
            _assigns = FacilityService.LoadGroupRoomAssigns();
            _timetableCells = TimetableService.Load();
            // Groups are built from the stored group counts, and their order here is the order
            // auto-assignment follows when it hands out rooms.
            _groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
        }

        private void PopulateDefineFields()
        {
            var configs = FacilityService.LoadRoomTypeConfigs();
            // When no rooms exist yet, rooms are synced from the stored type configs and both are
            // saved at once, so a first visit with saved counts ends with a stored room list
            // without pressing save.
            if (_rooms.Count == 0)
            {
                _rooms = FacilityService.SyncRoomsFromConfigs(configs, _rooms);
                FacilityService.SaveRoomTypeConfigs(configs);
                FacilityService.SaveRooms(_rooms);
            }
            // The loop reads configs[0] to configs[4], so LoadRoomTypeConfigs is expected to
            // return at least five entries, one per type index.
            for (var i = 0; i < 5; i++)
            {
                _prefixes[i].Text = configs[i].Prefix;
                _counts[i].Text = configs[i].Count.ToString();
            }
        }

        private void ModeDefineBtn_Click(object sender, RoutedEventArgs e) => SetMode(RoomsMode.Define);
        private void ModeAssignBtn_Click(object sender, RoutedEventArgs e) => SetMode(RoomsMode.Assign);
        private void ModePreferredBtn_Click(object sender, RoutedEventArgs e) => SetMode(RoomsMode.Preferred);

        private void SetMode(RoomsMode mode)
        {
            // Choosing the current mode again only repaints the buttons and panels; assign mode
            // falls through to a full reload when _assignUiReady is false, so renames or deletions
            // made since the last build are picked up.
            if (_mode == mode && (mode != RoomsMode.Assign || _assignUiReady))
            {
                ApplyModeUi();
                return;
            }

            _mode = mode;
            ApplyModeUi();
            // Assign reloads all shared data before rebuilding so the combos show current
            // assignments; the preferred view reads only its own settings and needs none of the
            // shared data; define reloads and then refills the boxes and badges.
            if (_mode == RoomsMode.Assign)
            {
                LoadSharedData();
                EnsureAssignUi(forceRebuild: true);
            }
            else if (_mode == RoomsMode.Preferred)
            {
                LoadPreferredRoomsUi();
            }
            else
            {
                LoadSharedData();
                PopulateDefineFields();
                RefreshBadges();
            }
        }

        private void ApplyModeUi()
        {
            // FindResource throws when a key cannot be found, so these brush keys must be
            // reachable from the page's or the application's resources.
            var onAccent = (Brush)FindResource("ZensalixAccentBrush");
            var gray = (Brush)FindResource("ZensalixTextMutedBrush");

            // The button of the active mode gets the accent brush and the others the muted one,
            // and only the matching panel is visible, so one mode's UI shows at a time.
            ModeDefineBtn.Background = _mode == RoomsMode.Define ? onAccent : gray;
            ModeAssignBtn.Background = _mode == RoomsMode.Assign ? onAccent : gray;
            ModePreferredBtn.Background = _mode == RoomsMode.Preferred ? onAccent : gray;

            DefinePanel.Visibility = _mode == RoomsMode.Define ? Visibility.Visible : Visibility.Collapsed;
            AssignPanel.Visibility = _mode == RoomsMode.Assign ? Visibility.Visible : Visibility.Collapsed;
            PreferredPanel.Visibility = _mode == RoomsMode.Preferred ? Visibility.Visible : Visibility.Collapsed;

            // The title and hint texts follow the same three-way mode choice, with preferred as
            // the final else branch.
            if (_mode == RoomsMode.Define)
            {
                ModeTitleText.Text = "تعريف القاعات";
                ModeHintText.Text = "حدّد الأنواع والأعداد، وعدّل أسماء القاعات المنشأة";
            }
            else if (_mode == RoomsMode.Assign)
            {
                ModeTitleText.Text = "إسناد الأفواج";
                ModeHintText.Text = "عيّن لكل فوج قاعة تدريس ثابتة، أو اجعله متنقلاً";
            }
            else
            {
                ModeTitleText.Text = "قاعات مفضلة للمواد";
                ModeHintText.Text =
                    "حدّد نوع القاعة المفضّل للتربية البدنية والتربية الفنية والفيزياء والعلوم والإعلام الآلي";
            }
        }

        private void LoadPreferredRoomsUi()
        {
            // A missing stored constraint set falls back to the service default, so the radios
            // always have values to show.
            var cx = ExtraConstraintsService.Load() ?? ExtraConstraintsService.Default();
            PreferredRoomsCheck.IsChecked = cx.SubjectPreferredRooms;
            // Each call passes the stored type list through FirstType with that subject's own
            // fallback, then checks the radio paired with the result. For example, a stored sport
            // list of [2] gives 2, which matches neither pairing (4 or 0), so SetSingleRadio
            // checks the first radio listed, the one paired with 4.
            SetSingleRadio(FirstType(cx.SpoPreferredRoomTypes, 4),
                SpoSportRadio, 4, SpoTeachingRadio, 0);
            SetSingleRadio(FirstType(cx.ArtPreferredRoomTypes, 3),
                ArtAtelierRadio, 3, ArtTeachingRadio, 0);
            SetSingleRadio(FirstType(cx.PhyTpPreferredRoomTypes, 2),
                PhyTpTeachingRadio, 0, PhyTpLabRadio, 2, PhyTpAtelierRadio, 3);
            SetSingleRadio(FirstType(cx.SnvTpPreferredRoomTypes, 2),
                SnvTpTeachingRadio, 0, SnvTpLabRadio, 2, SnvTpAtelierRadio, 3);
            SetSingleRadio(FirstType(cx.InfoPreferredRoomTypes, 1),
                InfoTeachingRadio, 0, InfoComputerRadio, 1);
            // Enabling of the options follows the check box state that was just loaded.
            UpdatePreferredRoomsEnabled();
        }

        private void PreferredRoomsCheck_Changed(object sender, RoutedEventArgs e) =>
            UpdatePreferredRoomsEnabled();

        private void UpdatePreferredRoomsEnabled()
        {
            var on = PreferredRoomsCheck.IsChecked == true;
            // The null test lets this run before PreferredRoomsOptions has been assigned, which
            // can happen if the check box raises its event during InitializeComponent.
            if (PreferredRoomsOptions == null)
            {
                return;
            }
            PreferredRoomsOptions.IsEnabled = on;
            // When switched off, the options are disabled and dimmed to 0.45 opacity, but the
            // radios keep their values and the save handler still collects them.
            PreferredRoomsOptions.Opacity = on ? 1 : 0.45;
        }

        private void SavePreferredRooms_Click(object sender, RoutedEventArgs e)
        {
            // The settings are loaded fresh and only the preferred-room fields are overwritten, so
            // the other constraints held in the same object keep their stored values when it is
            // saved.
            var cx = ExtraConstraintsService.Load() ?? ExtraConstraintsService.Default();
            cx.SubjectPreferredRooms = PreferredRoomsCheck.IsChecked == true;
            // Each subject's type comes from the first checked radio in its list of pairs, or from
            // the fallback passed first when none is checked, so every list holds one value.
            cx.SpoPreferredRoomTypes = CollectSingleType(
                4, SpoSportRadio, 4, SpoTeachingRadio, 0);
            cx.ArtPreferredRoomTypes = CollectSingleType(
                3, ArtAtelierRadio, 3, ArtTeachingRadio, 0);
            cx.PhyTpPreferredRoomTypes = CollectSingleType(
                2, PhyTpTeachingRadio, 0, PhyTpLabRadio, 2, PhyTpAtelierRadio, 3);
            cx.SnvTpPreferredRoomTypes = CollectSingleType(
                2, SnvTpTeachingRadio, 0, SnvTpLabRadio, 2, SnvTpAtelierRadio, 3);
            cx.InfoPreferredRoomTypes = CollectSingleType(
                1, InfoTeachingRadio, 0, InfoComputerRadio, 1);
            if (cx.SubjectPreferredRooms
                && (cx.SpoPreferredRoomTypes.Count != 1
                || cx.ArtPreferredRoomTypes.Count != 1
                || cx.PhyTpPreferredRoomTypes.Count != 1
                || cx.SnvTpPreferredRoomTypes.Count != 1
                || cx.InfoPreferredRoomTypes.Count != 1))
            {
                ZensalixDialog.Show("يجب اختيار نوع قاعة واحد لكل مادة خاصة.", "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Saved whether or not the feature check box is on, so the chosen types persist while
            // the feature is switched off.
            ExtraConstraintsService.Save(cx);
            ZensalixDialog.Show("تم حفظ القاعات المفضلة. ستُطبَّق عند توليد الجدول.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// radioAndType holds alternating RadioButton and int entries; each radio is checked or
        /// unchecked by comparing its type with selectedType, a slot that is not a radio is
        /// skipped, and a trailing odd entry is ignored by the i + 1 bound. Each odd slot must be a
        /// boxed int or the cast throws. If no pair matched, the first slot's radio is checked, so
        /// one radio ends up on whenever that slot is a radio.
        /// </summary>
        private static void SetSingleRadio(int selectedType, params object[] radioAndType)
        {
            var found = false;
            for (var i = 0; i + 1 < radioAndType.Length; i += 2)
            {
                var rb = radioAndType[i] as RadioButton;
                var type = (int)radioAndType[i + 1];
                if (rb == null)
                {
                    continue;
                }
                var on = type == selectedType;
                rb.IsChecked = on;
                if (on)
                {
                    found = true;
                }
            }
            if (!found && radioAndType.Length >= 2
                && radioAndType[0] is RadioButton first)
            {
                first.IsChecked = true;
            }
        }

        /// <summary>
        /// Returns the first listed type inside the valid range 0 to 4, so [-1, 7, 3] gives 3; a
        /// null list, an empty one or one with no valid entry gives the fallback.
        /// </summary>
        private static int FirstType(IList<int> types, int fallback)
        {
            if (types != null)
            {
                foreach (var t in types)
                {
                    if (t >= 0 && t < 5)
                    {
                        return t;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Scans the pairs in argument order and returns a one-element list with the type paired to
        /// the first checked radio; when none is checked it returns the fallback, so the result
        /// never has zero or several entries.
        /// </summary>
        private static List<int> CollectSingleType(int fallback, params object[] radioAndType)
        {
            for (var i = 0; i + 1 < radioAndType.Length; i += 2)
            {
                var rb = radioAndType[i] as RadioButton;
                var type = (int)radioAndType[i + 1];
                if (rb != null && rb.IsChecked == true)
                {
                    return new List<int> { type };
                }
            }
            return new List<int> { fallback };
        }

        // ===== وضع التعريف =====

        private void BuildLegend()
        {
            // Cleared first so a repeated call does not stack a second set of pills.
            LegendPanel.Children.Clear();
            // One pill per type, tinted with a 0.16 alpha version of its type color and labeled
            // from FacilityConstants.RoomTypeNames, which must hold at least five names.
            for (var i = 0; i < 5; i++)
            {
                var pill = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Padding(8, 3, 8, 3),
                    Margin = new Padding(0, 0, 6, 4),
                    Background = SoftBrush(TypeColors[i], 0.16),
                };
                pill.Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Border
                        {
                            Width = 8,
                            Height = 8,
                            CornerRadius = new CornerRadius(4),
                            Background = new SolidColorBrush(TypeColors[i]),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Padding(0, 0, 6, 0),
                        },
                        new TextBlock
                        {
                            Text = FacilityConstants.RoomTypeNames[i],
                            FontSize = 11,
                            FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                            Foreground = (Brush)FindResource("ZensalixTextDarkBrush"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                };
                LegendPanel.Children.Add(pill);
            }
        }

        private void BuildTypeFields()
        {
            // Builds one card per room type, with a title row spanning all three columns and a
            // second row holding the prefix label, the prefix box in the 50-wide column and the
            // count box in the 42-wide column.
            TypesPanel.Children.Clear();
            for (var i = 0; i < 5; i++)
            {
                var c = TypeColors[i];
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    BorderBrush = SoftBrush(c, 0.35),
                    Background = SoftBrush(c, 0.08),
                    Padding = new Padding(8, 5, 8, 5),
                    Margin = new Padding(0, 0, 0, 4),
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var title = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Padding(0, 0, 0, 4),
                };
                title.Children.Add(new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(c),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Padding(0, 0, 6, 0),
                });
                title.Children.Add(new TextBlock
                {
                    Text = FacilityConstants.RoomTypeNames[i],
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextDarkBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                Grid.SetColumnSpan(title, 3);
                grid.Children.Add(title);

                var prefixLabel = new TextBlock
                {
                    Text = "البادئة",
                    FontSize = 10,
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetRow(prefixLabel, 1);
                grid.Children.Add(prefixLabel);

                var prefixBox = new TextBox
                {
                    Style = (Style)FindResource("ZensalixInputBox"),
                    MinHeight = 26,
                    Padding = new Padding(5, 1, 5, 1),
                    FontSize = 11,
                    Margin = new Padding(4, 0, 4, 0),
                    ToolTip = "بادئة اسم القاعة",
                };
                Grid.SetRow(prefixBox, 1);
                Grid.SetColumn(prefixBox, 1);
                grid.Children.Add(prefixBox);
                // Stored by type index; these references are the only way the rest of the page
                // reads and writes the boxes.
                _prefixes[i] = prefixBox;

                var countBox = new TextBox
                {
                    Style = (Style)FindResource("ZensalixInputBox"),
                    MinHeight = 26,
                    Padding = new Padding(3, 1, 3, 1),
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                    FlowDirection = System.Windows.FlowDirection.LeftToRight,
                    MaxLength = 2,
                    ToolTip = "العدد (0–50)",
                };
                // Typed input is accepted only when its first character is a digit; with MaxLength
                // 2 this keeps typing to 0 to 99, and ReadConfigsFromUi later clamps to 50, so
                // typing 75 saves 50.
                countBox.PreviewTextInput += (s, a) =>
                {
                    a.Handled = string.IsNullOrEmpty(a.Text) || !char.IsDigit(a.Text, 0);
                };
                Grid.SetRow(countBox, 1);
                Grid.SetColumn(countBox, 2);
                grid.Children.Add(countBox);
                _counts[i] = countBox;

                card.Child = grid;
                TypesPanel.Children.Add(card);
            }
        }

        private void RefreshBadges()
        {
            // Badges are rebuilt from scratch from _rooms, with a hint text in their place when
            // the list is empty.
            RoomsBadgesPanel.Children.Clear();
            if (_rooms.Count == 0)
            {
                RoomsBadgesPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد قاعات بعد. حدّد الأعداد على اليسار ثم احفظ.",
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    Margin = new Padding(0, 12, 0, 0),
                });
                return;
            }

            // Ordered by type index and then by name under the current culture's comparison, so
            // rooms of one type sit together.
            foreach (var room in _rooms.OrderBy(r => r.TypeIndex).ThenBy(r => r.Name, StringComparer.CurrentCulture))
            {
                RoomsBadgesPanel.Children.Add(CreateRoomBadge(room));
            }
        }

        private Border CreateRoomBadge(Room room)
        {
            // The used flag decides whether deletion is offered; it comes from the assignments and
            // timetable cells held in memory, so those must be loaded before badges are built.
            var color = TypeColor(room.TypeIndex);
            var used = FacilityService.IsRoomUsed(room, _assigns, _timetableCells);

            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Padding(10, 8, 8, 8),
                Margin = new Padding(0, 0, 8, 8),
                Background = SoftBrush(color, 0.14),
                BorderBrush = SoftBrush(color, 0.55),
                BorderThickness = new Thickness(1.5),
                Tag = room.Id,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Opacity = 0.12,
                    Direction = 270,
                },
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color),
                Margin = new Padding(0, 0, 8, 0),
            });

            // The name box and the delete button carry the room id in Tag, which is how the rename
            // and delete handlers find the room again. The tooltip clamps the type index into 0 to
            // 4 before naming it, so an index of 7 shows the name at 4 and a negative one the name
            // at 0.
            var nameBox = new TextBox
            {
                Text = room.Name,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 13,
                Foreground = (Brush)FindResource("ZensalixTextDarkBrush"),
                MinWidth = 64,
                MaxWidth = 140,
                Padding = new Padding(2, 0, 2, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = room.Id,
                ToolTip = FacilityConstants.RoomTypeNames[Math.Max(0, Math.Min(room.TypeIndex, 4))]
                    + (used ? " — مستعملة" : " — اضغط لتعديل الاسم"),
            };
            // Renames commit both on Enter and on leaving the box; after Enter, the later focus
            // loss calls CommitRename again, which returns early because the name already matches.
            nameBox.LostFocus += RoomName_LostFocus;
            nameBox.KeyDown += RoomName_KeyDown;
            Grid.SetColumn(nameBox, 1);
            grid.Children.Add(nameBox);

            // When IsRoomUsed reports the room as used, the button stays visible but disabled and
            // dimmed, with a different tooltip, so the room cannot be deleted from its badge.
            var delBtn = new Button
            {
                Content = "×",
                Width = 26,
                Height = 26,
                Padding = new Padding(0),
                Margin = new Padding(4, 0, 0, 0),
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Cursor = used ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand,
                Tag = room.Id,
                IsEnabled = !used,
                Opacity = used ? 0.35 : 1,
                ToolTip = used ? "لا يمكن الحذف: القاعة مستعملة" : "حذف القاعة",
                Background = used ? System.Windows.Media.Brushes.Transparent : SoftBrush(Color.FromRgb(200, 70, 70), 0.15),
                Foreground = used ? (Brush)FindResource("ZensalixTextMutedBrush") : new SolidColorBrush(Color.FromRgb(180, 50, 50)),
                BorderThickness = new Thickness(0),
            };
            delBtn.Click += DeleteRoom_Click;
            Grid.SetColumn(delBtn, 2);
            grid.Children.Add(delBtn);

            card.Child = grid;
            return card;
        }

        private void RoomName_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return commits; marking the key handled keeps it from reaching later handlers.
            if (e.Key == Key.Return && sender is TextBox tb)
            {
                CommitRename(tb);
                e.Handled = true;
            }
        }

        private void RoomName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                CommitRename(tb);
            }
        }

        private void CommitRename(TextBox box)
        {
            // The id comes from the box's Tag; a box without an int tag, or one whose room is no
            // longer in _rooms, is ignored.
            if (!(box.Tag is int id))
            {
                return;
            }
            var room = _rooms.FirstOrDefault(r => r.Id == id);
            if (room == null)
            {
                return;
            }

            // A blank name is refused by putting the old name back, and a name equal to the
            // current one under ordinal comparison saves nothing.
            var name = (box.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                box.Text = room.Name;
                return;
            }
            if (string.Equals(room.Name, name, StringComparison.Ordinal))
            {
                return;
            }
            // Duplicates are checked case-insensitively against the other rooms only, so renaming
            // a room from A1 to a1 passes this check and is saved, while taking another room's
            // name in any letter case is refused and reverted.
            if (_rooms.Any(r => r.Id != id && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                ZensalixDialog.Show("يوجد قاعة بنفس الاسم.", "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                box.Text = room.Name;
                return;
            }

            // The renamed room is marked Custom and the whole room list is saved; clearing
            // _assignUiReady makes the assign grid rebuild with the new label the next time it is
            // shown.
            room.Name = name;
            room.Custom = true;
            FacilityService.SaveRooms(_rooms);
            RoomsHintText.Text = $"تم حفظ الاسم «{name}».";
            _assignUiReady = false;
        }

        private void DeleteRoom_Click(object sender, RoutedEventArgs e)
        {
            // As with renames, the room is found by the id in the button's Tag.
            if (!(sender is Button btn) || !(btn.Tag is int id))
            {
                return;
            }
            var room = _rooms.FirstOrDefault(r => r.Id == id);
            if (room == null)
            {
                return;
            }
            // The used test is repeated against the current in-memory data before confirmation is
            // asked for.
            if (FacilityService.IsRoomUsed(room, _assigns, _timetableCells))
            {
                ZensalixDialog.Show(
                    "لا يمكن حذف القاعة لأنها مستعملة في حصة مبرمجة بالجدول.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (ZensalixDialog.Show(
                $"حذف القاعة «{room.Name}»؟{Environment.NewLine}إن كانت مسندة لفوج يُلغى الإسناد.",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Order matters: assignments pointing at the room are dropped and saved first, then
            // the room is removed, the count boxes are rewritten from the rooms left, and rooms
            // and configs are saved. Configs take the actual counts, so deleting one of three
            // type-1 rooms stores a count of 2 with the prefixes typed in the boxes.
            FacilityService.UnassignRoom(_assigns, id);
            FacilityService.SaveGroupRoomAssigns(_assigns);
            _rooms.RemoveAll(r => r.Id == id);
            SyncCountsFromRooms();
            FacilityService.SaveRooms(_rooms);
            FacilityService.SaveRoomTypeConfigs(ReadConfigsFromUi(preferActualCounts: true));
            // Badges are rebuilt from the reduced list and the assign grid is flagged for a
            // rebuild.
            RefreshBadges();
            _assignUiReady = false;
        }

        private void DeleteAllRooms_Click(object sender, RoutedEventArgs e)
        {
            if (_rooms == null || _rooms.Count == 0)
            {
                ZensalixDialog.Show("لا توجد قاعات لحذفها.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Every room is tested, and a single used room blocks the whole deletion; the message
            // reports how many are used.
            var usedCount = _rooms.Count(r => FacilityService.IsRoomUsed(r, _assigns, _timetableCells));
            if (usedCount > 0)
            {
                ZensalixDialog.Show(
                    $"لا يمكن حذف كل القاعات: {usedCount} قاعة مستعملة في حصص مبرمجة بالجدول.{Environment.NewLine}احذف الجدول من صفحة توليد الجداول ثم أعد المحاولة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (ZensalixDialog.Show(
                $"حذف كل القاعات؟{Environment.NewLine}({_rooms.Count} قاعة){Environment.NewLine}{Environment.NewLine}سيُلغى أيضاً إسناد الأفواج إلى القاعات. لا يمكن التراجع.",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // ReadConfigsFromUi runs while _rooms still holds every room, so ClearAllRooms
            // receives the current prefixes and the room counts as they stood before clearing; the
            // local lists are then emptied to match.
            FacilityService.ClearAllRooms(ReadConfigsFromUi(preferActualCounts: true));
            _rooms = new List<Room>();
            _assigns = new List<GroupRoomAssign>();
            // SyncCountsFromRooms writes zeros, then PopulateDefineFields reloads the stored
            // configs into the boxes; with _rooms empty it also runs its sync-and-save branch, so
            // the rooms shown afterwards are whatever SyncRoomsFromConfigs builds from the stored
            // configs.
            SyncCountsFromRooms();
            PopulateDefineFields();
            RefreshBadges();
            _assignUiReady = false;
            RoomsHintText.Text = "تم حذف كل القاعات.";
            ZensalixDialog.Show("تم حذف كل القاعات.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Rewrites each count box with the number of rooms of that type actually in _rooms, so the
        /// boxes match the list after deletions.
        /// </summary>
        private void SyncCountsFromRooms()
        {
            for (var i = 0; i < 5; i++)
            {
                var c = _rooms.Count(r => r.TypeIndex == i);
                _counts[i].Text = c.ToString();
            }
        }

        /// <summary>
        /// Builds one config per type from the boxes and writes the normalized values back into
        /// them: a blank prefix becomes the type's default prefix, and the count is either the real
        /// room count or the parsed box text, with 0 when it cannot be parsed, clamped to 0 to 50.
        /// For example, a box reading 75 yields and shows 50, and an empty box yields 0.
        /// </summary>
        private RoomTypeConfig[] ReadConfigsFromUi(bool preferActualCounts)
        {
            var arr = new RoomTypeConfig[5];
            for (var i = 0; i < 5; i++)
            {
                var prefix = (_prefixes[i].Text ?? string.Empty).Trim();
                if (prefix.Length == 0)
                {
                    prefix = FacilityConstants.RoomTypeDefaultPrefix[i];
                }
                int count;
                if (preferActualCounts)
                {
                    count = _rooms.Count(r => r.TypeIndex == i);
                }
                else if (!int.TryParse(_counts[i].Text, out count))
                {
                    count = 0;
                }
                count = Math.Max(0, Math.Min(50, count));
                _counts[i].Text = count.ToString();
                _prefixes[i].Text = prefix;
                arr[i] = new RoomTypeConfig { Prefix = prefix, Count = count };
            }
            return arr;
        }

        private void SaveRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike deletion, the counts come from the boxes, so the typed counts drive the sync;
            // SyncRoomsFromConfigs is given the stored rooms rather than _rooms, and its result
            // replaces _rooms.
            var configs = ReadConfigsFromUi(preferActualCounts: false);
            _rooms = FacilityService.SyncRoomsFromConfigs(configs, FacilityService.LoadRooms());
            FacilityService.SaveRoomTypeConfigs(configs);
            FacilityService.SaveRooms(_rooms);

            // Assignments and timetable cells are reloaded so the used flags on the rebuilt badges
            // match the stored state after the sync.
            _assigns = FacilityService.LoadGroupRoomAssigns();
            _timetableCells = TimetableService.Load();
            RefreshBadges();
            _assignUiReady = false;
            ZensalixDialog.Show("تم حفظ القاعات ومزامنتها بنجاح.", "حصة",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Marks the assign view as current; the grid is rebuilt only when forceRebuild is true,
        /// which every call in this page passes.
        /// </summary>
        private void EnsureAssignUi(bool forceRebuild)
        {
            _assignUiReady = true;
            if (forceRebuild)
            {
                RebuildAssignRows();
            }
        }

        /// <summary>
        /// Classifies each group by its stored room id: a positive id is a fixed room, -1 is
        /// moving, and any other value counts as unset.
        /// </summary>
        private void UpdateAssignStats()
        {
            var withRoom = 0;
            var mobile = 0;
            var unset = 0;
            foreach (var g in _groups)
            {
                var rid = FacilityService.GetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum);
                if (rid > 0)
                {
                    withRoom++;
                }
                else if (rid == -1)
                {
                    mobile++;
                }
                else
                {
                    unset++;
                }
            }

            // Only type-0 rooms count as teaching rooms here, the same set the combos offer and
            // auto-assignment hands out.
            var factCount = FacilityService.RoomsOfType(_rooms, 0).Count;
            StatRooms.Text = "قاعات التدريس: " + factCount;
            StatGroups.Text = "الأفواج: " + _groups.Count;
            StatFixed.Text = "بقاعة ثابتة: " + withRoom;
            StatMobile.Text = "متنقلة / غير معرّفة: " + mobile + " / " + unset;

            // The tips are checked in priority order: more groups than teaching rooms first, and
            // only when at least one room exists (30 groups and 24 rooms shows it), then no
            // groups, then no teaching rooms; otherwise the tip is hidden.
            if (factCount > 0 && _groups.Count > factCount)
            {
                TipText.Visibility = Visibility.Visible;
                TipText.Text = "عدد الأفواج أكبر من قاعات التدريس: عيّن بعض الأفواج كـ«متنقل».";
            }
            else if (_groups.Count == 0)
            {
                TipText.Visibility = Visibility.Visible;
                TipText.Text = "لا توجد أفواج. اذهب إلى «تعيين الأفواج» أولاً.";
            }
            else if (factCount == 0)
            {
                TipText.Visibility = Visibility.Visible;
                TipText.Text = "لا توجد قاعات تدريس. عرّفها من تبويب «تعريف القاعات».";
            }
            else
            {
                TipText.Visibility = Visibility.Collapsed;
                TipText.Text = string.Empty;
            }
        }

        private void RebuildAssignRows()
        {
            // Rows, columns and the combo list are cleared together so _roomCombos never keeps
            // combos from a grid that is gone; stats are refreshed before the empty check so they
            // show even when there are no groups.
            AssignGrid.Children.Clear();
            AssignGrid.RowDefinitions.Clear();
            AssignGrid.ColumnDefinitions.Clear();
            _roomCombos.Clear();
            UpdateAssignStats();

            if (_groups.Count == 0)
            {
                AssignGrid.Children.Add(new TextBlock
                {
                    Text = "لا توجد أفواج لعرضها.",
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Margin = new Padding(0, 8, 0, 0),
                });
                return;
            }

            // One star column per level, each at least 168 wide, in a single auto-height row.
            for (var i = 0; i < SchoolConstants.LevelCount; i++)
            {
                AssignGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                    MinWidth = 168,
                });
            }
            AssignGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Groups are bucketed by level, each keeping its index into _groups; that index goes
            // into the combo Tag and is how the selection handler finds the group again. Groups
            // whose level lies outside 0 to LevelCount - 1 get no row.
            var buckets = new List<(SchoolGroup group, int gIdx)>[SchoolConstants.LevelCount];
            for (var i = 0; i < SchoolConstants.LevelCount; i++)
            {
                buckets[i] = new List<(SchoolGroup, int)>();
            }
            for (var gIdx = 0; gIdx < _groups.Count; gIdx++)
            {
                var g = _groups[gIdx];
                if (g.LevelIndex >= 0 && g.LevelIndex < SchoolConstants.LevelCount)
                {
                    buckets[g.LevelIndex].Add((g, gIdx));
                }
            }

            // _updating stays set while all cards are built so any selection raised during filling
            // is ignored, and finally clears it even if building throws.
            _updating = true;
            try
            {
                for (var level = 0; level < SchoolConstants.LevelCount; level++)
                {
                    var card = BuildLevelAssignCard(level, buckets[level]);
                    Grid.SetColumn(card, level);
                    AssignGrid.Children.Add(card);
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private Border BuildLevelAssignCard(int level, List<(SchoolGroup group, int gIdx)> items)
        {
            // level indexes LevelColors and LevelShortNames directly; the margin drops the outer
            // gap for level 0 and level 3, the first and last of four columns.
            var tint = LevelColors[level];
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                BorderBrush = SoftBrush(tint, 0.35),
                Background = System.Windows.Media.Brushes.White,
                Margin = new Padding(level == 0 ? 0 : 5, 0, level == 3 ? 0 : 5, 0),
                Padding = new Padding(0),
                SnapsToDevicePixels = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 1,
                    Opacity = 0.10,
                    Direction = 270,
                    Color = tint,
                },
            };

            // The DockPanel docks the header and column headers at the top and lets the rows
            // panel, added last, fill the rest.
            var root = new DockPanel { LastChildFill = true };

            var header = new Border
            {
                Background = SoftBrush(tint, 0.14),
                BorderBrush = SoftBrush(tint, 0.28),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Padding = new Padding(10, 9, 10, 9),
            };
            DockPanel.SetDock(header, Dock.Top);

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        Width = 8,
                        Height = 8,
                        CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush(tint),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Padding(0, 0, 7, 0),
                    },
                    new TextBlock
                    {
                        Text = LevelShortNames[level],
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontTitle"),
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(tint),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            headerGrid.Children.Add(titleRow);

            var countPill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Padding(7, 2, 7, 2),
                Background = SoftBrush(tint, 0.18),
                VerticalAlignment = VerticalAlignment.Center,
            };
            countPill.Child = new TextBlock
            {
                Text = items.Count + " فوج",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                Foreground = new SolidColorBrush(tint),
            };
            Grid.SetColumn(countPill, 1);
            headerGrid.Children.Add(countPill);

            header.Child = headerGrid;
            root.Children.Add(header);

            var colHeaders = new Grid
            {
                Margin = new Padding(8, 6, 8, 2),
            };
            colHeaders.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            colHeaders.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colHeaders.Children.Add(MakeColHead("الفوج"));
            var roomColHead = MakeColHead("القاعة");
            Grid.SetColumn(roomColHead, 1);
            colHeaders.Children.Add(roomColHead);
            DockPanel.SetDock(colHeaders, Dock.Top);
            root.Children.Add(colHeaders);

            var rows = new StackPanel
            {
                Margin = new Padding(6, 0, 6, 8),
            };

            // A level with no groups still gets its card, with a placeholder text, so every level
            // column appears.
            if (items.Count == 0)
            {
                rows.Children.Add(new TextBlock
                {
                    Text = "لا أفواج",
                    FontSize = 11,
                    Margin = new Padding(4, 10, 4, 6),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                });
            }
            else
            {
                for (var n = 0; n < items.Count; n++)
                {
                    var (g, gIdx) = items[n];
                    // Rows at even positions (n = 0, 2, ...) get a faint tint and odd ones stay
                    // transparent.
                    var zebra = n % 2 == 0 ? (Brush)SoftBrush(tint, 0.05) : System.Windows.Media.Brushes.Transparent;
                    var rowBorder = new Border
                    {
                        Background = zebra,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Padding(4, 3, 4, 3),
                        Margin = new Padding(0, 1, 0, 1),
                    };
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var codePill = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Padding(6, 4, 6, 4),
                        Background = SoftBrush(tint, 0.14),
                        BorderBrush = SoftBrush(tint, 0.35),
                        BorderThickness = new Thickness(1),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        Margin = new Padding(0, 0, 6, 0),
                    };
                    codePill.Child = new TextBlock
                    {
                        Text = g.Code,
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Darken(tint, 0.22)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    grid.Children.Add(codePill);

                    var combo = new ComboBox
                    {
                        Tag = gIdx,
                        Style = (Style)FindResource("ZensalixComboBox"),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        MinHeight = 28,
                        FontSize = 11,
                        Padding = new Padding(4, 1, 4, 1),
                    };
                    Grid.SetColumn(combo, 1);
                    grid.Children.Add(combo);

                    // The combo is filled and its selection set before the SelectionChanged
                    // handler is attached, so the initial selection never counts as a user choice.
                    var currentId = FacilityService.GetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum);
                    FillRoomCombo(combo, g.LevelIndex, g.GroupNum, currentId);
                    combo.SelectionChanged += RoomCombo_SelectionChanged;
                    _roomCombos.Add(combo);

                    rowBorder.Child = grid;
                    rows.Children.Add(rowBorder);
                }
            }

            root.Children.Add(rows);
            card.Child = root;
            return card;
        }

        /// <summary>
        /// Shared style for the small column header texts of each level card.
        /// </summary>
        private TextBlock MakeColHead(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 10,
                Foreground = (Brush)FindResource("ZensalixTextMutedBrush"),
                Margin = new Padding(2, 0, 2, 2),
            };
        }

        /// <summary>
        /// Scales each channel toward black by amount, clamped to 0 to 1, truncating to a byte;
        /// with 0.22 a channel of 237 becomes 237 × 0.78 = 184.86, stored as 184.
        /// </summary>
        private static Color Darken(Color color, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromRgb(
                (byte)(color.R * (1 - amount)),
                (byte)(color.G * (1 - amount)),
                (byte)(color.B * (1 - amount)));
        }

        /// <summary>
        /// The list always starts with id 0 for unset and id -1 for moving, followed by every
        /// type-0 room in the order RoomsOfType returns. A room held by another group stays
        /// selectable, but its label names that group through SchoolConstants.GroupCode; the
        /// current group's own assignment does not mark it as taken.
        /// </summary>
        private void FillRoomCombo(ComboBox combo, int levelIndex, int groupNum, int currentId)
        {
            combo.Items.Clear();
            combo.Items.Add(new RoomChoice
            {
                Id = 0,
                Label = "— غير مُعرّف —",
            });
            combo.Items.Add(new RoomChoice
            {
                Id = -1,
                Label = "متنقل (بدون قاعة ثابتة)",
            });

            foreach (var room in FacilityService.RoomsOfType(_rooms, 0))
            {
                var takenBy = _assigns.FirstOrDefault(a =>
                    a.RoomId == room.Id
                    && !(a.LevelIndex == levelIndex && a.GroupNum == groupNum));
                var label = room.Name;
                if (takenBy != null)
                {
                    label += "  —  مستخدمة من "
                             + SchoolConstants.GroupCode(takenBy.LevelIndex, takenBy.GroupNum);
                }
                combo.Items.Add(new RoomChoice { Id = room.Id, Label = label });
            }

            // Selects the item whose id equals currentId and defaults to index 0, so an id that
            // names no listed room, such as one deleted since, shows as unset.
            var idx = 0;
            for (var i = 0; i < combo.Items.Count; i++)
            {
                if (((RoomChoice)combo.Items[i]).Id == currentId)
                {
                    idx = i;
                    break;
                }
            }
            combo.SelectedIndex = idx;
        }

        /// <summary>
        /// Refills every combo from the current _assigns so taken-by labels and selections follow
        /// the latest choice; _updating covers the Items.Clear and SelectedIndex changes, which
        /// raise SelectionChanged on combos that already have the handler attached.
        /// </summary>
        private void RefreshAllCombos()
        {
            _updating = true;
            try
            {
                foreach (var combo in _roomCombos)
                {
                    // A combo whose tag no longer indexes into _groups is skipped rather than
                    // refilled.
                    if (!(combo.Tag is int gIdx) || gIdx < 0 || gIdx >= _groups.Count)
                    {
                        continue;
                    }
                    var g = _groups[gIdx];
                    var currentId = FacilityService.GetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum);
                    FillRoomCombo(combo, g.LevelIndex, g.GroupNum, currentId);
                }
            }
            finally
            {
                _updating = false;
            }

            // Stats are recomputed once after all combos are refilled.
            UpdateAssignStats();
        }

        private void RoomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refills done from code set _updating, so their events end here; without this check,
            // each refill would re-enter this handler and refill the combos again.
            if (_updating)
            {
                return;
            }
            // The combo's Tag must be an index into _groups, and SelectedItem is null while a
            // combo's items are cleared, so both cases end the handler.
            if (!(sender is ComboBox combo) || !(combo.Tag is int gIdx) || gIdx < 0 || gIdx >= _groups.Count)
            {
                return;
            }
            if (!(combo.SelectedItem is RoomChoice choice))
            {
                return;
            }

            var group = _groups[gIdx];
            // Picking a real room takes it from any other group that held it, so no other group
            // keeps that room after this choice: if group B holds room 5 and group A picks 5, B's
            // record is removed before A's is set. Choosing 0 or -1 frees no room.
            if (choice.Id > 0)
            {
                _assigns.RemoveAll(a => a.RoomId == choice.Id
                                        && !(a.LevelIndex == group.LevelIndex && a.GroupNum == group.GroupNum));
            }
            // The change lives only in _assigns until the save or auto-assign button writes it.
            FacilityService.SetGroupRoomId(_assigns, group.LevelIndex, group.GroupNum, choice.Id);
            RefreshAllCombos();
        }

        private void SaveAssignButton_Click(object sender, RoutedEventArgs e)
        {
            // Persists the in-memory assignments and rebuilds the grid from them.
            FacilityService.SaveGroupRoomAssigns(_assigns);
            RebuildAssignRows();
            ZensalixDialog.Show("تم حفظ إسناد قاعات الأفواج بنجاح.", "حصة",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void AutoAssignButton_Click(object sender, RoutedEventArgs e)
        {
            // Auto-assignment hands out type-0 rooms only and needs at least one of them and at
            // least one group.
            var factory = FacilityService.RoomsOfType(_rooms, 0);
            if (factory.Count == 0)
            {
                ZensalixDialog.Show(
                    "لا توجد قاعات تدريس للإسناد التلقائي.\nعرّفها أولاً من تبويب «تعريف القاعات».",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_groups.Count == 0)
            {
                ZensalixDialog.Show("لا توجد أفواج.", "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rooms another group already holds are skipped, as the manual lists mark them taken.
            var free = factory.Where(r => !_assigns.Any(a => a.RoomId == r.Id)).ToList();
            var idx = 0;
            foreach (var g in _groups)
            {
                // Groups that already have a fixed room or are marked moving keep their setting;
                // only groups reading 0 are filled.
                if (FacilityService.GetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum) != 0)
                {
                    continue;
                }
                // Free teaching rooms are handed out in list order to unset groups in _groups order,
                // and every group after the rooms run out becomes moving. For example, 3 unset
                // groups and 2 free teaching rooms give rooms to the first two and -1 to the third.
                if (idx < free.Count)
                {
                    FacilityService.SetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum, free[idx].Id);
                    idx++;
                }
                else
                {
                    FacilityService.SetGroupRoomId(_assigns, g.LevelIndex, g.GroupNum, -1);
                }
            }

            // Unlike manual choices, the result of auto-assignment is saved immediately.
            FacilityService.SaveGroupRoomAssigns(_assigns);
            RebuildAssignRows();
            ZensalixDialog.Show(
                "تم الإسناد التلقائي: القاعات المتاحة أولاً، وباقي الأفواج متنقلة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Out-of-range type indexes, such as -1 or 5, get a fixed fallback color instead of
        /// throwing.
        /// </summary>
        private static Color TypeColor(int typeIndex)
        {
            if (typeIndex < 0 || typeIndex >= TypeColors.Length)
            {
                return Color.FromRgb(107, 122, 153);
            }
            return TypeColors[typeIndex];
        }

        /// <summary>
        /// alpha is a 0 to 1 fraction turned into a byte and clamped, so 0.16 gives 40 (0.16 × 255
        /// = 40.8, truncated), while the RGB channels are kept.
        /// </summary>
        private static SolidColorBrush SoftBrush(Color color, double alpha)
        {
            return new SolidColorBrush(Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))),
                color.R,
                color.G,
                color.B));
        }

        /// <summary>
        /// The explicit values keep Define as the zero default, the mode a fresh page starts in.
        /// </summary>
        private enum RoomsMode
        {
            Define = 0,
            Assign = 1,
            Preferred = 2,
        }
    }
}
