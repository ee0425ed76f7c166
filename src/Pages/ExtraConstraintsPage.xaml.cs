/*
 * Loads the stored extra scheduling constraints into the page's check boxes and numeric fields,
 * lets the user pick preferred and rejected start hours per subject by clicking badges, and writes
 * everything back on save. The preferred half and the rejected half run in parallel, and each has
 * a dictionary from subject number to a set of hour names, a selected subject, a panel of subject
 * badges built once in the constructor, and a panel of hour badges rebuilt on every navigation
 * from the current schedule. OnNavigatedTo collects hour names, rebuilds the hour badges, reloads
 * both dictionaries, adds any saved hour that the schedule lacks, picks an initial subject and
 * restyles everything. Clicks only change the in-memory dictionaries and the styling. Nothing is
 * stored until Save_Click builds a fresh ExtraConstraints record and hands it to
 * ExtraConstraintsService.Save.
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

namespace Zensalix.Pages
{
    public partial class ExtraConstraintsPage : PageBase
    {
        public override string PageTitle => "القيود الإضافية";

        public override string PageSubtitle =>
            "قيود التلميذ وقيود الأستاذ وأوقات البدء المفضلة والمرفوضة";

        /// <summary>أوقات البدء المفضلة لكل مادة — مجموعة ساعات الحصة.</summary>
        private readonly Dictionary<int, HashSet<string>> _hoursBySubject =
            new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Rejected start hours per subject number, kept the same way as the preferred map above:
        /// sets use ordinal comparison, and a subject whose last hour is toggled off is removed
        /// from the map rather than left with an empty set.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> _rejectedHoursBySubject =
            new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Indexed by subject number. A slot stays null for any subject that
        /// SubjectShowsInTeacherCounts hides, and the refresh loops and the initial-selection
        /// search skip null slots.
        /// </summary>
        private readonly Border[] _subjectBadges = new Border[SchoolConstants.SubjectCount];

        private readonly Border[] _rejectedSubjectBadges = new Border[SchoolConstants.SubjectCount];

        /// <summary>
        /// Badge colour palette. A subject picks its colour by subject modulo the array length, so
        /// subject numbers past the end wrap around and reuse earlier colours.
        /// </summary>
        private static readonly Color[] SubjectColors =
        {
            Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0x08, 0x91, 0xB2),
            Color.FromRgb(0x0D, 0x94, 0x88), Color.FromRgb(0x16, 0xA3, 0x4A),
            Color.FromRgb(0xCA, 0x8A, 0x04), Color.FromRgb(0xEA, 0x58, 0x0C),
            Color.FromRgb(0xE1, 0x1D, 0x48), Color.FromRgb(0xBE, 0x18, 0x5D),
            Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0x4F, 0x46, 0xE5),
            Color.FromRgb(0x43, 0x38, 0xCA), Color.FromRgb(0x0E, 0x74, 0x90),
            Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0x15, 0x80, 0x3D)
        };

        /// <summary>
        /// Hour names shown in both hour panels, in first-seen order. Saved hours missing from the
        /// schedule are appended to it, so it can hold more than the schedule's active hours.
        /// </summary>
        private List<string> _activeHourNames = new List<string>();
        /// <summary>
        /// A value of -1 means no subject is selected. The hour click handler then refuses to edit
        /// and shows a prompt instead.
        /// </summary>
        private int _selectedSubject = -1;
        private int _selectedRejectedSubject = -1;

        /// <summary>
        /// Subject badges are built only here because the subject list comes from constants. Hour
        /// badges wait for OnNavigatedTo because they depend on the saved schedule.
        /// </summary>
        public ExtraConstraintsPage()
        {
            InitializeComponent();
            BuildSubjectBadges();
            BuildRejectedSubjectBadges();
            // Clears any fixed height once the page is in the visual tree. OnNavigatedTo and
            // SizeChanged do the same again later.
            Loaded += (_, __) => FitToViewport();
        }

        /// <summary>
        /// Reloads the schedule and the constraints on every visit, discarding unsaved edits, then
        /// rebuilds the hour badges and restores all selections and styles. Hour names must be
        /// collected before the hour badges are built, and both dictionaries must be filled before
        /// EnsureSavedHoursVisible can find saved hours that are missing.
        /// </summary>
        public override void OnNavigatedTo()
        {
            FitToViewport();
            var schedule = ScheduleService.Load();
            _activeHourNames = CollectActiveHourNames(schedule);
            BuildHourBadges();
            BuildRejectedHourBadges();

            var c = ExtraConstraintsService.Load();
            EarlyStartCheck.IsChecked = c.StudentsEarlyStart;
            EarlyEveningStartCheck.IsChecked = c.StudentsEarlyEveningStart;
            MobileSameRoomCheck.IsChecked = c.StudentsMobileSameRoomPerPeriod;
            TeacherMinMorningCheck.IsChecked = c.TeacherMinMorningHours;
            // Stored values are pulled into range before display: minimums into 2..4 and maximums
            // into 1..4. For example, a stored 0 shows as 2 for a minimum and as 1 for a maximum,
            // and a stored 6 shows as 4 for either.
            TeacherMinMorningValue.Value = Math.Max(2, Math.Min(4, c.TeacherMinMorningHoursValue));
            TeacherMaxMorningCheck.IsChecked = c.TeacherMaxMorningHours;
            TeacherMaxMorningValue.Value = Math.Max(1, Math.Min(4, c.TeacherMaxMorningHoursValue));
            TeacherMinEveningCheck.IsChecked = c.TeacherMinEveningHours;
            TeacherMinEveningValue.Value = Math.Max(2, Math.Min(4, c.TeacherMinEveningHoursValue));
            TeacherMaxEveningCheck.IsChecked = c.TeacherMaxEveningHours;
            TeacherMaxEveningValue.Value = Math.Max(1, Math.Min(4, c.TeacherMaxEveningHoursValue));
            MaxGapsCheck.IsChecked = c.TeacherMaxGapsWeek;
            MaxGapsValue.Value = c.TeacherMaxGapsValue;
            // Runs after the four check boxes are set, so that each numeric field's enabled state
            // matches its box.
            UpdateTeacherPeriodEnabled();
            FrEnNotSamePeriodCheck.IsChecked = c.FrEnNotSamePeriod;
            NoRepeatSocialStudiesCheck.IsChecked = c.NoRepeatSocialStudiesSameDay;
            RequireNoRepeatSubjectSameDayCheck.IsChecked = c.RequireNoRepeatSubjectSameDay;
            PreferredStartsCheck.IsChecked = c.SubjectPreferredStarts;
            RejectedStartsCheck.IsChecked = c.SubjectRejectedStarts;

            // Rebuilds the map from the loaded lists. Blank entries are dropped and names are
            // trimmed, so " 08:00" and "08:00" collapse into one set member. A subject whose
            // stored list is null or all blank still gets an entry, but with an empty set.
            _hoursBySubject.Clear();
            if (c.PreferredHoursBySubject != null)
            {
                foreach (var kv in c.PreferredHoursBySubject)
                {
                    _hoursBySubject[kv.Key] = new HashSet<string>(
                        (kv.Value ?? new List<string>())
                            .Where(h => !string.IsNullOrWhiteSpace(h))
                            .Select(h => h.Trim()),
                        StringComparer.Ordinal);
                }
            }

            _rejectedHoursBySubject.Clear();
            if (c.RejectedHoursBySubject != null)
            {
                foreach (var kv in c.RejectedHoursBySubject)
                {
                    _rejectedHoursBySubject[kv.Key] = new HashSet<string>(
                        (kv.Value ?? new List<string>())
                            .Where(h => !string.IsNullOrWhiteSpace(h))
                            .Select(h => h.Trim()),
                        StringComparer.Ordinal);
                }
            }

            // The preferred pass runs first. Hours it appends to _activeHourNames are already
            // present when the rejected pass checks, so a name saved in both maps is appended only
            // once.
            EnsureSavedHoursVisible();
            EnsureRejectedSavedHoursVisible();

            // Preselects the lowest-numbered subject that has saved preferred hours and a visible
            // badge. If no subject qualifies, the selection stays at -1.
            _selectedSubject = -1;
            foreach (var subj in _hoursBySubject.Keys.OrderBy(k => k))
            {
                if (_subjectBadges[subj] != null)
                {
                    _selectedSubject = subj;
                    break;
                }
            }

            _selectedRejectedSubject = -1;
            foreach (var subj in _rejectedHoursBySubject.Keys.OrderBy(k => k))
            {
                if (_rejectedSubjectBadges[subj] != null)
                {
                    _selectedRejectedSubject = subj;
                    break;
                }
            }
            // Restyling comes after both selections are chosen, because subject badges colour by
            // selection and saved hours, and hour badges show the selected subject's set.
            RefreshSubjectBadgeStyles();
            RefreshHourBadgeStyles();
            RefreshRejectedSubjectBadgeStyles();
            RefreshRejectedHourBadgeStyles();
            UpdatePreferredEnabled();
            UpdateRejectedEnabled();
            UpdateSelectedSubjectHint();
            UpdateRejectedSubjectHint();
        }

        /// <summary>
        /// Builds the deduplicated, trimmed list of hour names for the badges. It returns an empty
        /// list for a null schedule, which leaves both hour panels empty.
        /// </summary>
        private static List<string> CollectActiveHourNames(ScheduleConfig schedule)
        {
            var result = new List<string>();
            if (schedule == null) return result;

            // Hours come from the two named sessions first, in session order. Names are
            // deduplicated with List.Contains, which compares strings ordinally.
            foreach (var session in new[] { "صباحية", "مسائية" })
            {
                foreach (var h in TimeConstraintsService.ActiveHours(schedule, session))
                {
                    if (h == null || string.IsNullOrWhiteSpace(h.Name)) continue;
                    var name = h.Name.Trim();
                    if (!result.Contains(name)) result.Add(name);
                }
            }

            // Then scans at most HourCount raw hour slots, bounded also by the array length. It
            // skips inactive or blank slots and those whose Period equals the literal compared
            // below, and appends only names not already gathered.
            if (schedule.Hours != null)
            {
                for (var i = 0; i < schedule.HourCount && i < schedule.Hours.Length; i++)
                {
                    var h = schedule.Hours[i];
                    if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name)) continue;
                    if (string.Equals(h.Period, "استراحة", StringComparison.Ordinal)) continue;
                    var name = h.Name.Trim();
                    if (!result.Contains(name)) result.Add(name);
                }
            }

            return result;
        }

        /// <summary>
        /// Saved hours may include times that are not in the current schedule
        /// (e.g. evening hours). Keep them visible and highlighted so they are
        /// never silently dropped when the user saves the page.
        /// </summary>
        private void EnsureSavedHoursVisible()
        {
            // Collects every saved preferred hour that is not already offered, with Distinct so
            // that a name saved for two subjects is added once.
            var orphans = _hoursBySubject.Values
                .SelectMany(set => set)
                .Where(h => !string.IsNullOrWhiteSpace(h) &&
                            !_activeHourNames.Contains(h))
                .Distinct()
                .ToList();
            if (orphans.Count == 0) return;

            // Both hour panels are rebuilt because they share _activeHourNames. Rebuilding only
            // one would leave the other without the new badges.
            _activeHourNames.AddRange(orphans);
            BuildHourBadges();
            BuildRejectedHourBadges();
        }

        /// <summary>
        /// Same as EnsureSavedHoursVisible, but reads the rejected map. It rebuilds both panels for
        /// the same shared-list reason.
        /// </summary>
        private void EnsureRejectedSavedHoursVisible()
        {
            var orphans = _rejectedHoursBySubject.Values
                .SelectMany(set => set)
                .Where(h => !string.IsNullOrWhiteSpace(h) &&
                            !_activeHourNames.Contains(h))
                .Distinct()
                .ToList();
            if (orphans.Count == 0) return;

            _activeHourNames.AddRange(orphans);
            BuildHourBadges();
            BuildRejectedHourBadges();
        }

        /// <summary>
        /// One badge per subject that SubjectShowsInTeacherCounts allows. The subject number is
        /// stored in Tag, which SubjectBadge_Click reads back. The copy of the loop variable is
        /// what the badge and Tag keep.
        /// </summary>
        private void BuildSubjectBadges()
        {
            SubjectsBadgesPanel.Children.Clear();
            for (var i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (!SchoolConstants.SubjectShowsInTeacherCounts(i)) continue;
                var subject = i;
                var name = SchoolConstants.TeacherCountDisplayName(subject);
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 3, 7, 3),
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = Cursors.Hand,
                    Tag = subject,
                    BorderThickness = new Thickness(1.2),
                    ToolTip = name
                };
                badge.Child = new TextBlock
                {
                    Text = name,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi")
                };
                badge.MouseLeftButtonUp += SubjectBadge_Click;
                _subjectBadges[subject] = badge;
                SubjectsBadgesPanel.Children.Add(badge);
                // The badge starts unselected. OnNavigatedTo restyles it once saved hours and the
                // selection are known.
                ApplyBadgeStyle(badge, subject, selected: false);
            }
        }

        /// <summary>
        /// Mirror of BuildSubjectBadges for the rejected panel. It writes its own array and wires
        /// RejectedSubjectBadge_Click.
        /// </summary>
        private void BuildRejectedSubjectBadges()
        {
            RejectedSubjectsBadgesPanel.Children.Clear();
            for (var i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (!SchoolConstants.SubjectShowsInTeacherCounts(i)) continue;
                var subject = i;
                var name = SchoolConstants.TeacherCountDisplayName(subject);
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 3, 7, 3),
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = Cursors.Hand,
                    Tag = subject,
                    BorderThickness = new Thickness(1.2),
                    ToolTip = name
                };
                badge.Child = new TextBlock
                {
                    Text = name,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi")
                };
                badge.MouseLeftButtonUp += RejectedSubjectBadge_Click;
                _rejectedSubjectBadges[subject] = badge;
                RejectedSubjectsBadgesPanel.Children.Add(badge);
                ApplyRejectedBadgeStyle(badge, subject, selected: false);
            }
        }

        /// <summary>
        /// Clears and recreates one badge per name in _activeHourNames. The hour name goes into Tag
        /// for HourBadge_Click.
        /// </summary>
        private void BuildHourBadges()
        {
            HoursBadgesPanel.Children.Clear();
            foreach (var hourName in _activeHourNames)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = Cursors.Hand,
                    Tag = hourName,
                    BorderThickness = new Thickness(1.2),
                    ToolTip = "ساعة بدء مفضلة: " + hourName,
                    MinWidth = 52
                };
                badge.Child = new TextBlock
                {
                    Text = hourName,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badge.MouseLeftButtonUp += HourBadge_Click;
                HoursBadgesPanel.Children.Add(badge);
            }
            // Restyles immediately so that the new badges reflect the currently selected subject's
            // set.
            RefreshHourBadgeStyles();
        }

        /// <summary>
        /// Rejected counterpart of BuildHourBadges, built from the same name list.
        /// </summary>
        private void BuildRejectedHourBadges()
        {
            RejectedHoursBadgesPanel.Children.Clear();
            foreach (var hourName in _activeHourNames)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = Cursors.Hand,
                    Tag = hourName,
                    BorderThickness = new Thickness(1.2),
                    ToolTip = "ساعة بدء مرفوضة: " + hourName,
                    MinWidth = 52
                };
                badge.Child = new TextBlock
                {
                    Text = hourName,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badge.MouseLeftButtonUp += RejectedHourBadge_Click;
                RejectedHoursBadgesPanel.Children.Add(badge);
            }
            RefreshRejectedHourBadgeStyles();
        }

        /// <summary>
        /// Makes the clicked subject current, recolours both panels so the hour badges show that
        /// subject's set, updates the hint, and turns the preferred feature on if it was off.
        /// </summary>
        private void SubjectBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border badge) || !(badge.Tag is int subject)) return;
            _selectedSubject = subject;
            RefreshSubjectBadgeStyles();
            RefreshHourBadgeStyles();
            UpdateSelectedSubjectHint();
            if (!(PreferredStartsCheck.IsChecked ?? false))
                PreferredStartsCheck.IsChecked = true;
            // Marks the mouse event as handled so it stops bubbling past the badge.
            e.Handled = true;
        }

        /// <summary>
        /// Rejected counterpart of SubjectBadge_Click, working on the rejected selection and check
        /// box.
        /// </summary>
        private void RejectedSubjectBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border badge) || !(badge.Tag is int subject)) return;
            _selectedRejectedSubject = subject;
            RefreshRejectedSubjectBadgeStyles();
            RefreshRejectedHourBadgeStyles();
            UpdateRejectedSubjectHint();
            if (!(RejectedStartsCheck.IsChecked ?? false))
                RejectedStartsCheck.IsChecked = true;
            e.Handled = true;
        }

        /// <summary>
        /// Toggles one hour for the selected subject, creating the subject's set on first use.
        /// </summary>
        private void HourBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border badge) || !(badge.Tag is string hourName)) return;
            if (_selectedSubject < 0)
            {
                ZensalixDialog.Show("اختر مادة أولاً ثم حدّد ساعات بدئها المفضلة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Handled = true;
                return;
            }

            if (!_hoursBySubject.TryGetValue(_selectedSubject, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _hoursBySubject[_selectedSubject] = set;
            }

            // HashSet.Add returns false when the hour is already present, so a second click
            // removes it. For example, clicking 08:00 twice leaves the set as it was before.
            if (!set.Add(hourName))
                set.Remove(hourName);

            // An emptied set is removed from the map. ApplyBadgeStyle's saved-hours state and
            // Save_Click then treat the subject as having no hours.
            if (set.Count == 0)
                _hoursBySubject.Remove(_selectedSubject);

            RefreshHourBadgeStyles();
            RefreshSubjectBadgeStyles();
            UpdateSelectedSubjectHint();

            // The set variable still refers to the removed set here, so Count is 0 after the last
            // toggle-off and the box is left unchanged.
            if (!(PreferredStartsCheck.IsChecked ?? false) && set.Count > 0)
                PreferredStartsCheck.IsChecked = true;

            e.Handled = true;
        }

        /// <summary>
        /// Rejected counterpart of HourBadge_Click, with the same toggle, prune and auto-enable
        /// steps on the rejected map.
        /// </summary>
        private void RejectedHourBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border badge) || !(badge.Tag is string hourName)) return;
            if (_selectedRejectedSubject < 0)
            {
                ZensalixDialog.Show("اختر مادة أولاً ثم حدّد ساعات بدئها المرفوضة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Handled = true;
                return;
            }

            if (!_rejectedHoursBySubject.TryGetValue(_selectedRejectedSubject, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _rejectedHoursBySubject[_selectedRejectedSubject] = set;
            }

            if (!set.Add(hourName))
                set.Remove(hourName);

            if (set.Count == 0)
                _rejectedHoursBySubject.Remove(_selectedRejectedSubject);

            RefreshRejectedHourBadgeStyles();
            RefreshRejectedSubjectBadgeStyles();
            UpdateRejectedSubjectHint();

            if (!(RejectedStartsCheck.IsChecked ?? false) && set.Count > 0)
                RejectedStartsCheck.IsChecked = true;

            e.Handled = true;
        }

        /// <summary>
        /// Returns the live set for the selected subject. When nothing is selected or saved, it
        /// returns a new empty set that is not stored, so callers only read from the result.
        /// </summary>
        private HashSet<string> HoursOfSelected()
        {
            if (_selectedSubject >= 0 &&
                _hoursBySubject.TryGetValue(_selectedSubject, out var set) &&
                set != null)
                return set;
            return new HashSet<string>(StringComparer.Ordinal);
        }

        private HashSet<string> RejectedHoursOfSelected()
        {
            if (_selectedRejectedSubject >= 0 &&
                _rejectedHoursBySubject.TryGetValue(_selectedRejectedSubject, out var set) &&
                set != null)
                return set;
            return new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Sets one of three looks. A selected badge gets a solid colour and white text. An
        /// unselected badge with saved hours gets a 0.28-alpha fill, a full-colour border and text
        /// darkened by 15 percent. Any other badge gets a 0.14-alpha fill, a 0.45-alpha border and
        /// text darkened by 20 percent.
        /// </summary>
        private void ApplyBadgeStyle(Border badge, int subject, bool selected)
        {
            var color = SubjectColors[subject % SubjectColors.Length];
            var hasSelection = _hoursBySubject.ContainsKey(subject) &&
                               _hoursBySubject[subject] != null &&
                               _hoursBySubject[subject].Count > 0;

            // Selection is checked first, so the current subject looks the same whether or not it
            // has saved hours.
            if (selected)
            {
                badge.Background = new SolidColorBrush(color);
                badge.BorderBrush = new SolidColorBrush(color);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = Brushes.White;
                return;
            }

            if (hasSelection)
            {
                var soft = SoftBrush(color, 0.28);
                badge.Background = soft;
                badge.BorderBrush = new SolidColorBrush(color);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = new SolidColorBrush(Darken(color, 0.15));
                return;
            }

            var soft2 = SoftBrush(color, 0.14);
            badge.Background = soft2;
            badge.BorderBrush = SoftBrush(color, 0.45);
            if (badge.Child is TextBlock tb2)
                tb2.Foreground = new SolidColorBrush(Darken(color, 0.20));
        }

        /// <summary>
        /// Identical three-state styling, but the saved-hours test reads the rejected map.
        /// </summary>
        private void ApplyRejectedBadgeStyle(Border badge, int subject, bool selected)
        {
            var color = SubjectColors[subject % SubjectColors.Length];
            var hasSelection = _rejectedHoursBySubject.ContainsKey(subject) &&
                               _rejectedHoursBySubject[subject] != null &&
                               _rejectedHoursBySubject[subject].Count > 0;

            if (selected)
            {
                badge.Background = new SolidColorBrush(color);
                badge.BorderBrush = new SolidColorBrush(color);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = Brushes.White;
                return;
            }

            if (hasSelection)
            {
                var soft = SoftBrush(color, 0.28);
                badge.Background = soft;
                badge.BorderBrush = new SolidColorBrush(color);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = new SolidColorBrush(Darken(color, 0.15));
                return;
            }

            var soft2 = SoftBrush(color, 0.14);
            badge.Background = soft2;
            badge.BorderBrush = SoftBrush(color, 0.45);
            if (badge.Child is TextBlock tb2)
                tb2.Foreground = new SolidColorBrush(Darken(color, 0.20));
        }

        /// <summary>
        /// Restyles every existing subject badge by its index, skipping null slots for hidden
        /// subjects.
        /// </summary>
        private void RefreshSubjectBadgeStyles()
        {
            for (var i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (_subjectBadges[i] == null) continue;
                ApplyBadgeStyle(_subjectBadges[i], i, i == _selectedSubject);
            }
        }

        private void RefreshRejectedSubjectBadgeStyles()
        {
            for (var i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (_rejectedSubjectBadges[i] == null) continue;
                ApplyRejectedBadgeStyle(_rejectedSubjectBadges[i], i, i == _selectedRejectedSubject);
            }
        }

        /// <summary>
        /// Hour badges use one accent for all subjects. Hours in the selected subject's set are
        /// solid, and the rest are faint at 0.12 alpha fill and 0.4 alpha border.
        /// </summary>
        private void RefreshHourBadgeStyles()
        {
            var accent = Color.FromRgb(0xEA, 0x58, 0x0C);
            var selected = HoursOfSelected();
            // The foreach casts each child to Border. This holds because BuildHourBadges adds only
            // Borders to this panel.
            foreach (Border badge in HoursBadgesPanel.Children)
            {
                if (!(badge.Tag is string name)) continue;
                if (selected.Contains(name))
                {
                    badge.Background = new SolidColorBrush(accent);
                    badge.BorderBrush = new SolidColorBrush(accent);
                    if (badge.Child is TextBlock tb)
                        tb.Foreground = Brushes.White;
                }
                else
                {
                    badge.Background = SoftBrush(accent, 0.12);
                    badge.BorderBrush = SoftBrush(accent, 0.4);
                    if (badge.Child is TextBlock tb)
                        tb.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x34, 0x12));
                }
            }
        }

        /// <summary>
        /// Rejected counterpart of RefreshHourBadgeStyles, with its own accent and text colour.
        /// </summary>
        private void RefreshRejectedHourBadgeStyles()
        {
            var accent = Color.FromRgb(0xE1, 0x1D, 0x48);
            var selected = RejectedHoursOfSelected();
            foreach (Border badge in RejectedHoursBadgesPanel.Children)
            {
                if (!(badge.Tag is string name)) continue;
                if (selected.Contains(name))
                {
                    badge.Background = new SolidColorBrush(accent);
                    badge.BorderBrush = new SolidColorBrush(accent);
                    if (badge.Child is TextBlock tb)
                        tb.Foreground = Brushes.White;
                }
                else
                {
                    badge.Background = SoftBrush(accent, 0.12);
                    badge.BorderBrush = SoftBrush(accent, 0.4);
                    if (badge.Child is TextBlock tb)
                        tb.Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0x12, 0x39));
                }
            }
        }

        /// <summary>
        /// Shows either a prompt to pick a subject or the selected subject's name with its count of
        /// saved preferred hours. It returns at once if the hint element is not there.
        /// </summary>
        private void UpdateSelectedSubjectHint()
        {
            if (SelectedSubjectHint == null) return;
            if (_selectedSubject < 0)
            {
                SelectedSubjectHint.Text = "اختر مادة واحدة لعرض/تعديل ساعات بدئها المفضلة.";
                return;
            }
            var name = SchoolConstants.TeacherCountDisplayName(_selectedSubject);
            var n = HoursOfSelected().Count;
            SelectedSubjectHint.Text = n == 0
                ? "المادة المختارة: " + name + " — لا ساعات محفوظة بعد."
                : "المادة المختارة: " + name + " — " + n + " ساعة بدء محفوظة.";
        }

        /// <summary>
        /// Rejected counterpart of UpdateSelectedSubjectHint, counting the selected subject's
        /// rejected hours.
        /// </summary>
        private void UpdateRejectedSubjectHint()
        {
            if (RejectedSubjectHint == null) return;
            if (_selectedRejectedSubject < 0)
            {
                RejectedSubjectHint.Text = "اختر مادة واحدة لعرض/تعديل ساعات بدئها المرفوضة.";
                return;
            }
            var name = SchoolConstants.TeacherCountDisplayName(_selectedRejectedSubject);
            var n = RejectedHoursOfSelected().Count;
            RejectedSubjectHint.Text = n == 0
                ? "المادة المختارة: " + name + " — لا ساعات مرفوضة بعد."
                : "المادة المختارة: " + name + " — " + n + " ساعة بدء مرفوضة.";
        }

        private void TeacherPeriodCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTeacherPeriodEnabled();
        }

        /// <summary>
        /// Each numeric field is editable only while its check box is ticked. An indeterminate or
        /// null state counts as unticked.
        /// </summary>
        private void UpdateTeacherPeriodEnabled()
        {
            TeacherMinMorningValue.IsEnabled = TeacherMinMorningCheck.IsChecked.GetValueOrDefault();
            TeacherMaxMorningValue.IsEnabled = TeacherMaxMorningCheck.IsChecked.GetValueOrDefault();
            TeacherMinEveningValue.IsEnabled = TeacherMinEveningCheck.IsChecked.GetValueOrDefault();
            TeacherMaxEveningValue.IsEnabled = TeacherMaxEveningCheck.IsChecked.GetValueOrDefault();
        }

        private void PreferredStartsCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdatePreferredEnabled();
        }

        private void RejectedStartsCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRejectedEnabled();
        }

        /// <summary>
        /// Unticking the feature disables and dims both preferred panels and the hint. A disabled
        /// panel stops clicks from reaching its badges, but the saved hours stay in the map.
        /// </summary>
        private void UpdatePreferredEnabled()
        {
            var on = PreferredStartsCheck.IsChecked ?? false;
            SubjectsBadgesPanel.IsEnabled = on;
            HoursBadgesPanel.IsEnabled = on;
            SubjectsBadgesPanel.Opacity = on ? 1 : 0.45;
            HoursBadgesPanel.Opacity = on ? 1 : 0.45;
            if (SelectedSubjectHint != null)
                SelectedSubjectHint.Opacity = on ? 1 : 0.45;
        }

        private void UpdateRejectedEnabled()
        {
            var on = RejectedStartsCheck.IsChecked ?? false;
            RejectedSubjectsBadgesPanel.IsEnabled = on;
            RejectedHoursBadgesPanel.IsEnabled = on;
            RejectedSubjectsBadgesPanel.Opacity = on ? 1 : 0.45;
            RejectedHoursBadgesPanel.Opacity = on ? 1 : 0.45;
            if (RejectedSubjectHint != null)
                RejectedSubjectHint.Opacity = on ? 1 : 0.45;
        }

        /// <summary>
        /// Assembles a complete record from the controls and the two maps, refuses to save if a
        /// start-time feature is on with no hours, and otherwise stores the record and confirms.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Reloaded to carry forward the room preferences, which this page does not edit. It
            // falls back to Default() when loading gives null.
            var existing = ExtraConstraintsService.Load() ?? ExtraConstraintsService.Default();
            // Empty numeric fields fall back to 2, 4, 2, 3 and 2 in the order below. The cluster
            // and full-session student fields are always written as false, with 2 for their
            // minimums, whatever was stored before.
            var c = new ExtraConstraints
            {
                StudentsEarlyStart = EarlyStartCheck.IsChecked ?? false,
                StudentsEarlyEveningStart = EarlyEveningStartCheck.IsChecked ?? false,
                StudentsMobileSameRoomPerPeriod = MobileSameRoomCheck.IsChecked ?? false,
                TeacherMinMorningHours = TeacherMinMorningCheck.IsChecked ?? false,
                TeacherMinMorningHoursValue = (int)(TeacherMinMorningValue.Value ?? 2),
                TeacherMaxMorningHours = TeacherMaxMorningCheck.IsChecked ?? false,
                TeacherMaxMorningHoursValue = (int)(TeacherMaxMorningValue.Value ?? 4),
                TeacherMinEveningHours = TeacherMinEveningCheck.IsChecked ?? false,
                TeacherMinEveningHoursValue = (int)(TeacherMinEveningValue.Value ?? 2),
                TeacherMaxEveningHours = TeacherMaxEveningCheck.IsChecked ?? false,
                TeacherMaxEveningHoursValue = (int)(TeacherMaxEveningValue.Value ?? 3),
                TeacherClusterHoursInOnePeriod = false,
                TeacherMaxGapsWeek = MaxGapsCheck.IsChecked ?? false,
                TeacherMaxGapsValue = (int)(MaxGapsValue.Value ?? 2),
                StudentsFullMorning = false,
                StudentsMinMorningHoursValue = 2,
                StudentsFullEvening = false,
                StudentsMinEveningHoursValue = 2,
                FrEnNotSamePeriod = FrEnNotSamePeriodCheck.IsChecked ?? false,
                NoRepeatSocialStudiesSameDay = NoRepeatSocialStudiesCheck.IsChecked ?? false,
                RequireNoRepeatSubjectSameDay = RequireNoRepeatSubjectSameDayCheck.IsChecked ?? false,
                SubjectPreferredStarts = PreferredStartsCheck.IsChecked ?? false,
                SubjectRejectedStarts = RejectedStartsCheck.IsChecked ?? false,
                SubjectPreferredRooms = existing.SubjectPreferredRooms,
                SpoPreferredRoomTypes = existing.SpoPreferredRoomTypes,
                PhyTpPreferredRoomTypes = existing.PhyTpPreferredRoomTypes,
                SnvTpPreferredRoomTypes = existing.SnvTpPreferredRoomTypes,
                InfoPreferredRoomTypes = existing.InfoPreferredRoomTypes,
                ArtPreferredRoomTypes = existing.ArtPreferredRoomTypes,
                PreferredHoursBySubject = new Dictionary<int, List<string>>(),
                RejectedHoursBySubject = new Dictionary<int, List<string>>()
            };

            // Only non-empty sets are passed to SetPreferredHours. Subjects toggled down to
            // nothing were already removed from the map.
            foreach (var kv in _hoursBySubject)
            {
                if (kv.Value == null || kv.Value.Count == 0) continue;
                c.SetPreferredHours(kv.Key, kv.Value);
            }

            foreach (var kv in _rejectedHoursBySubject)
            {
                if (kv.Value == null || kv.Value.Count == 0) continue;
                c.SetRejectedHours(kv.Key, kv.Value);
            }

            // The check reads the dictionary after the Set calls. A ticked feature with no hours
            // for any subject shows a warning and returns before anything is stored.
            if (c.SubjectPreferredStarts && c.PreferredHoursBySubject.Count == 0)
            {
                ZensalixDialog.Show(
                    "فعّلت أوقات البدء المفضلة دون حفظ ساعات لأي مادة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (c.SubjectRejectedStarts && c.RejectedHoursBySubject.Count == 0)
            {
                ZensalixDialog.Show(
                    "فعّلت أوقات البدء المرفوضة دون حفظ ساعات لأي مادة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reached only when both checks pass.
            ExtraConstraintsService.Save(c);
            ZensalixDialog.Show("تم حفظ القيود الإضافية. ستُطبَّق عند توليد الجدول.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs FitToViewport on every resize so that no fixed height stays on the root.
        /// </summary>
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitToViewport();
        }

        /// <summary>Do not cap height to viewport — ScrollViewer needs full content height.</summary>
        private void FitToViewport()
        {
            // Returns early when the root element is not available. Clearing the local values lets
            // the root size to its content.
            if (Root == null) return;
            Root.ClearValue(FrameworkElement.HeightProperty);
            Root.ClearValue(FrameworkElement.MaxHeightProperty);
        }

        /// <summary>
        /// Walks up the visual tree from start, including start itself, and returns the first
        /// ScrollViewer found, or null if it reaches the top without one.
        /// </summary>
        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            var current = start;
            while (current != null)
            {
                if (current is ScrollViewer sv) return sv;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Scales each RGB channel by (1 - amount), with amount clamped to 0..1 and the result
        /// truncated. For example, a channel of 200 darkened by 0.15 becomes 170. Alpha is not
        /// carried over because FromRgb makes the result opaque.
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
        /// Keeps the colour's RGB and sets alpha to alpha × 255, truncated and clamped to 0..255.
        /// For example, 0.28 gives 71, 0.14 gives 35 and 0.45 gives 114.
        /// </summary>
        private static SolidColorBrush SoftBrush(Color color, double alpha)
        {
            return new SolidColorBrush(Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))),
                color.R, color.G, color.B));
        }
    }
}
