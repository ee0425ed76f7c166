/*
 * Handles manual editing of the timetable grid: resetting the subject highlight, placing unplaced
 * lessons into free slots, removing lessons added by hand, moving lessons through an editor
 * dialog, and saving or reverting edits. A queued background build of the unplaced-lesson report
 * (QueueUnplacedRebuild then RebuildUnplacedAsync) feeds RefreshGroupProgressFooter, which shows
 * missing hours and chips for the selected group. Edits change the shared _cells list, record
 * hand-inserted activity ids in _unsavedInsertedActivityIds and set _editsDirty through
 * MarkEditsDirty. Saving and reverting write _cells through TimetableService.Save and copy them
 * into the chosen generation. _baselineCells holds a clone that serves as the revert target, and
 * the last helpers build grid rows and header cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Returns every lesson border to full opacity with no effect and its recorded base border,
        /// then refreshes the action bars. The status message appears only when a subject was
        /// actually highlighted, so calling this with nothing highlighted stays silent.
        /// </summary>
        private void ClearSubjectHighlight()
        {
            bool changed = !string.IsNullOrWhiteSpace(_highlightedSubject);
            _highlightedSubject = null;
            foreach (Border border in _lessonBorders)
            {
                border.Opacity = 1.0;
                border.Effect = null;
                LessonCellInfo tag = border.Tag as LessonCellInfo;
                if (tag != null)
                {
                    if (tag.DashFrame != null)
                        tag.DashFrame.Visibility = Visibility.Collapsed;
                    border.BorderBrush = tag.BaseBorderBrush ?? _normalCellBorder;
                    // A default, all-zero Thickness is read as "not recorded" and replaced by 1.0,
                    // so a cell whose base thickness really was zero also gets a 1.0 border.
                    border.BorderThickness = tag.BaseBorderThickness.Equals(default(Thickness)) ? new Thickness(1.0) : tag.BaseBorderThickness;
                }
            }
            UpdateActionBarsVisibility();
            if (!changed)
                return;
            SetStatus("أُلغي تعيين الخلية.", false);
        }

        /// <summary>
        /// Trims the subject and removes a leading prefix from the fixed list, ignoring case, then
        /// strips leading spaces, hyphens, en dashes and colons. The list is checked in order and
        /// the loop stops at the first hit, so at most one prefix is removed. Null or blank input
        /// gives an empty string.
        /// </summary>
        private static string GetBaseSubjectName(string subject)
        {
            string name = (subject ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            foreach (string prefix in new[]
            {
        "أعمال موجهة",
        "اعمال موجهة",
        "أعمال تطبيقية",
        "اعمال تطبيقية",
        "استدراك",
        "درس"
            })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(prefix.Length).TrimStart(' ', '-', '–', ':');
                    break;
                }
            }
            return name;
        }

        /// <summary>
        /// Returns distinct positive ids, parsed from each cell's trimmed ActivityId, that are also
        /// in _unsavedInsertedActivityIds. For example, ActivityIds " 12", "12", "x" and "0" with
        /// the set {12} give [12]. Non-numeric ids are skipped, and the method returns at once when
        /// the set is empty.
        /// </summary>
        private List<int> CollectUnsavedIds(IList<TimetableCell> cells)
        {
            List<int> ids = new List<int>();
            if (cells == null || _unsavedInsertedActivityIds.Count == 0)
                return ids;
            foreach (TimetableCell cell in cells)
            {
                if (cell != null && !string.IsNullOrWhiteSpace(cell.ActivityId))
                {
                    int id;
                    if (int.TryParse(cell.ActivityId.Trim(), out id) && id > 0 && _unsavedInsertedActivityIds.Contains(id) && !ids.Contains(id))
                        ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Something counts as missing when MissingHours is positive or the Missing list is not
        /// empty. A null info counts as nothing missing.
        /// </summary>
        private static bool GroupHasMissing(GroupCompletionInfo info)
        {
            if (info == null)
                return false;
            return info.MissingHours > 0 || info.Missing != null && info.Missing.Count > 0;
        }

        /// <summary>
        /// Picks the first folder that exists: the timetables results folder, then the results
        /// root, then the user profile. If the profile path is blank, it returns the timetables
        /// path even though that folder does not exist.
        /// </summary>
        private static string ResolveFetImportStartDirectory()
        {
            string timetables = AppPaths.ExternalFetResultsTimetables;
            if (Directory.Exists(timetables))
                return timetables;
            string externalFetResultsRoot = AppPaths.ExternalFetResultsRoot;
            if (Directory.Exists(externalFetResultsRoot))
                return externalFetResultsRoot;
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return !string.IsNullOrWhiteSpace(folderPath) ? folderPath : timetables;
        }

        /// <summary>
        /// Tries three sources in turn. The cached _lastResultDirectory is used if it still exists.
        /// Next comes the ResultDirectory of the active generation, or of the first one. Last is
        /// the FetRunnerService lookup, whose result is cached without checking that it exists. A
        /// null result becomes an empty string.
        /// </summary>
        private string ResolveUnplacedResultDirectory()
        {
            if (!string.IsNullOrWhiteSpace(_lastResultDirectory) && Directory.Exists(_lastResultDirectory))
                return _lastResultDirectory;
            TimetableGenerationInfo generation = _generations == null ? null : (_generations.FirstOrDefault(g => g.IsActive) ?? _generations.FirstOrDefault());
            if (generation != null && !string.IsNullOrWhiteSpace(generation.ResultDirectory) && Directory.Exists(generation.ResultDirectory))
            {
                _lastResultDirectory = generation.ResultDirectory;
                return _lastResultDirectory;
            }
            string timetableResultDir = FetRunnerService.FindTimetableResultDir(AppPaths.WorkOutput, AppPaths.CurrentFet);
            if (!string.IsNullOrWhiteSpace(timetableResultDir))
                _lastResultDirectory = timetableResultDir;
            return timetableResultDir != null ? timetableResultDir : string.Empty;
        }

        /// <summary>
        /// Switches the outer frame between a 2.5-wide border that signals missing lessons and the
        /// normal 1.0 border. Does nothing if the frame element is absent.
        /// </summary>
        private void ApplyTimetableFrame(bool hasMissing)
        {
            if (TimetableFrameBorder == null)
                return;
            if (hasMissing)
            {
                TimetableFrameBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                TimetableFrameBorder.BorderThickness = new Thickness(2.5);
            }
            else
            {
                TimetableFrameBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
                TimetableFrameBorder.BorderThickness = new Thickness(1.0);
            }
        }

        /// <summary>
        /// Merges repeated requests: while one build is queued, further calls return. Each call
        /// bumps the token, so RebuildUnplacedAsync can drop an older build that finishes late. The
        /// FET path, directory, cells reference and entity are read now, so the build uses the
        /// state at queue time. The snapshot is the same list reference as _cells.
        /// </summary>
        private void QueueUnplacedRebuild()
        {
            if (_busy || _cells == null || _cells.Count == 0 || _unplacedBuildQueued)
                return;
            _unplacedBuildQueued = true;
            int token = ++_unplacedBuildToken;
            string currentFet = AppPaths.CurrentFet;
            string dir = ResolveUnplacedResultDirectory();
            List<TimetableCell> snapshot = _cells;
            string entity = EntityCombo != null ? EntityCombo.SelectedItem as string : null;
            // Background priority lets pending rendering and input run first. The flag is cleared
            // before the build starts, so a new request can queue while this one runs.
            Dispatcher.BeginInvoke(new Action(() =>
           {
               _unplacedBuildQueued = false;
               RebuildUnplacedAsync(token, currentFet, dir, snapshot, entity);
           }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs UnplacedLessonService.Build on the thread pool. Any exception is swallowed, which
        /// leaves the previous _unplacedReport and footer as they were.
        /// </summary>
        private async void RebuildUnplacedAsync(
          int token,
          string fet,
          string dir,
          List<TimetableCell> snapshot,
          string entity)
        {
            UnplacedReport report;
            try
            {
                report = await Task.Run(() => UnplacedLessonService.Build(fet, dir, snapshot, null));
            }
            catch
            {
                return;
            }
            // The result is dropped if a newer request has changed the token or the page has
            // become busy. For example, build 3 finishing after request 4 was queued is ignored.
            if (token != _unplacedBuildToken || _busy)
                return;
            _unplacedReport = report;
            RefreshGroupProgressFooter(entity);
        }

        /// <summary>
        /// The footer shows only for a group timetable with a selected entity, loaded cells and no
        /// busy state. Otherwise the bar and save button are hidden and the frame is reset.
        /// </summary>
        private void RefreshGroupProgressFooter(string entity)
        {
            if (GroupProgressBar == null)
                return;
            if (_busy || CurrentKind != TimetableKind.Group || string.IsNullOrWhiteSpace(entity) || _cells.Count == 0)
            {
                GroupProgressBar.Visibility = Visibility.Collapsed;
                if (SaveMissingEditsButton != null)
                    SaveMissingEditsButton.Visibility = Visibility.Collapsed;
                ApplyTimetableFrame(false);
            }
            else
            {
                GroupCompletionInfo info = UnplacedLessonService.ForGroup(_unplacedReport, entity, _cells);
                // The bar stays hidden when the group lacks nothing and no hand-inserted lessons
                // are waiting to be saved.
                if (!GroupHasMissing(info) && _unsavedInsertedActivityIds.Count == 0)
                {
                    GroupProgressBar.Visibility = Visibility.Collapsed;
                    if (SaveMissingEditsButton != null)
                        SaveMissingEditsButton.Visibility = Visibility.Collapsed;
                    ApplyTimetableFrame(false);
                }
                else
                {
                    GroupProgressBar.Visibility = Visibility.Visible;
                    GroupProgressBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                    GroupProgressBar.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                    // The frame takes the missing style only for real missing lessons. The bar
                    // alone can appear just because unsaved inserts exist.
                    ApplyTimetableFrame(GroupHasMissing(info));
                    if (GroupProgressTitle != null)
                    {
                        // Uses MissingHours when it is positive, otherwise counts hours from the
                        // Missing list. When both are zero, the title instead asks the user to
                        // save the lessons added by hand.
                        int hours = info.MissingHours > 0 ? info.MissingHours : UnplacedLessonService.CountLessonHours(info.Missing);
                        GroupProgressTitle.Text = hours > 0 ? "الحصص الناقصة: " + hours.ToString() : "حصص أُضيفت يدوياً — احفظ التغييرات";
                        GroupProgressTitle.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                        GroupProgressTitle.Visibility = Visibility.Visible;
                    }
                    GroupMissingHint.Visibility = GroupHasMissing(info) || _unsavedInsertedActivityIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (SaveMissingEditsButton != null)
                        SaveMissingEditsButton.Visibility = _editsDirty ? Visibility.Visible : Visibility.Collapsed;
                    GroupMissingPanel.Children.Clear();
                    // Report rows are used only when the Missing list adds up to positive hours.
                    // They are then filtered to rows whose group, or that group's parent, equals
                    // the entity, ignoring case.
                    List<UnplacedLessonRow> source = UnplacedLessonService.CountLessonHours(info.Missing) <= 0 ? null : _unplacedReport?.Rows;
                    List<UnplacedLessonRow> list = source != null ? source.Where(r => string.Equals(TimetableService.ParentGroupName(r.Group), entity, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Group, entity, StringComparison.OrdinalIgnoreCase)).ToList() : new List<UnplacedLessonRow>();
                    // With no matching rows, the chips are built from info.Missing instead, up to
                    // 12, each marking subgroup-only activities.
                    if (list.Count == 0)
                    {
                        foreach (UnplacedActivity act in info.Missing.Take(12))
                            GroupMissingPanel.Children.Add(MakeMissingChip(act.Subject + " · " + act.DisplayGroup + (act.IsSubgroupOnly ? " (فرعي)" : "") + " · " + act.Teacher, act.Label));
                    }
                    else
                    {
                        foreach (UnplacedLessonRow row in list.Take(12))
                            GroupMissingPanel.Children.Add(MakeMissingChip(row.Summary, row.Summary));
                    }
                    // Counts the overflow beyond 12 chips: 15 matching rows give "+3", and no rows
                    // with 20 missing activities give "+8".
                    int more = list.Count > 12 ? list.Count - 12 : (info.Missing.Count > 12 && list.Count == 0 ? info.Missing.Count - 12 : 0);
                    if (more <= 0)
                        return;
                    GroupMissingPanel.Children.Add(new TextBlock()
                    {
                        Text = "+" + more.ToString() + " أخرى",
                        FontSize = 11.0,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4.0, 2.0, 0.0, 2.0)
                    });
                }
            }
        }

        /// <summary>
        /// Builds one rounded chip showing the text, with the tip as its tooltip.
        /// </summary>
        private static Border MakeMissingChip(string text, string tip)
        {
            return new Border()
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
                Margin = new Thickness(0.0, 2.0, 6.0, 2.0),
                ToolTip = tip,
                Child = new TextBlock()
                {
                    Text = text,
                    FontSize = 11.0,
                    Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14))
                }
            };
        }

        /// <summary>
        /// Uses the candidates already stored on the cell, or asks PlaceableAt for this day and
        /// hour with the selected entity. A single candidate only needs a yes/no confirmation,
        /// while several open the pick dialog.
        /// </summary>
        private void TryInsertMissing(LessonCellInfo info)
        {
            if (info == null || _busy || !CanEditLessons)
                return;
            List<UnplacedActivity> placeable = info.Placeable;
            if (placeable == null || placeable.Count == 0)
                placeable = UnplacedLessonService.PlaceableAt(_cells, _unplacedReport?.Activities, EntityCombo.SelectedItem as string, info.DayName, info.HourName);
            if (placeable == null || placeable.Count == 0)
            {
                ZensalixDialog.Info("لا توجد حصة ناقصة يمكن وضعها هنا (الأستاذ أو القاعة غير متاحين).", "حصة");
            }
            else
            {
                // Merges sibling activities first, so the user picks one lesson rather than each
                // of its duplicates.
                List<UnplacedActivity> activities = DeduplicatePlaceableChoices(placeable);
                UnplacedActivity selected;
                if (activities.Count == 1)
                {
                    selected = activities[0];
                    if (!ZensalixDialog.Confirm("إضافة «" + selected.Label + "» في " + info.DayName + " / " + info.HourName + "؟", "إضافة حصة ناقصة"))
                        return;
                }
                else
                {
                    UnplacedPickDialog dlg = new UnplacedPickDialog(activities, info.DayName, info.HourName);
                    if (Application.Current?.MainWindow != null)
                        dlg.Owner = Application.Current.MainWindow;
                    if (!dlg.ShowDialog().GetValueOrDefault() || dlg.Selected == null)
                        return;
                    selected = dlg.Selected;
                }
                // Expands the choice into its paired activities. If any one of them cannot be
                // placed in this slot, it falls back to inserting only the selected activity.
                List<UnplacedActivity> toInsert = UnplacedLessonService.ExpandPairedForInsert(selected, _unplacedReport?.Activities);
                foreach (UnplacedActivity item in toInsert)
                {
                    string conflictMessage;
                    if (!UnplacedLessonService.CanPlace(_cells, item, info.DayName, info.HourName, out conflictMessage))
                    {
                        toInsert = new List<UnplacedActivity>()
                        {
                            selected
                        };
                        break;
                    }
                }
                // InsertMany returns a non-empty message on failure. Ids are recorded only on
                // success, so the footer and TryRemoveUnsaved track exactly what was inserted.
                string error = UnplacedLessonService.InsertMany(_cells, toInsert, info.DayName, info.HourName);
                if (!string.IsNullOrEmpty(error))
                {
                    ZensalixDialog.Warning(error, "حصة");
                }
                else
                {
                    foreach (UnplacedActivity inserted in toInsert)
                        _unsavedInsertedActivityIds.Add(inserted.Id);
                    MarkEditsDirty();
                    RefreshEntities();
                    SetStatus("أُضيفت حصة «" + selected.Subject + "» — اضغط «حفظ التغييرات» لتثبيتها.", false);
                }
            }
        }

        /// <summary>
        /// Keeps the first activity for each id. For an activity that is not subgroup-only, it also
        /// marks one other activity with the same parent group, subject and duration as used, with
        /// durations below 1 treated as 1. For example, A(id 1) and B(id 2) sharing group, subject
        /// and duration 2 result in only A being offered. Only one sibling is hidden per activity.
        /// </summary>
        private static List<UnplacedActivity> DeduplicatePlaceableChoices(IList<UnplacedActivity> list)
        {
            List<UnplacedActivity> choices = new List<UnplacedActivity>();
            HashSet<int> used = new HashSet<int>();
            foreach (UnplacedActivity act in list)
            {
                if (act != null && !used.Contains(act.Id))
                {
                    used.Add(act.Id);
                    choices.Add(act);
                    if (!act.IsSubgroupOnly)
                    {
                        UnplacedActivity sibling = list.FirstOrDefault(o => o != null && o.Id != act.Id && !used.Contains(o.Id) && string.Equals(o.ParentGroup, act.ParentGroup, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Subject, act.Subject, StringComparison.OrdinalIgnoreCase) && Math.Max(1, o.Duration) == Math.Max(1, act.Duration));
                        if (sibling != null)
                            used.Add(sibling.Id);
                    }
                }
            }
            return choices;
        }

        /// <summary>
        /// Works only on cells that carry unsaved ids and only after confirmation. It removes those
        /// activities from _cells and from the tracking set, then marks the edits dirty.
        /// </summary>
        private void TryRemoveUnsaved(LessonCellInfo info)
        {
            if (info == null || info.UnsavedActivityIds == null || info.UnsavedActivityIds.Count == 0 || !ZensalixDialog.Confirm("حذف الحصة المضافة يدوياً من هذا الموضع؟", "حذف"))
                return;
            UnplacedLessonService.RemoveByActivityIds(_cells, info.UnsavedActivityIds);
            foreach (int unsavedActivityId in info.UnsavedActivityIds)
                _unsavedInsertedActivityIds.Remove(unsavedActivityId);
            MarkEditsDirty();
            RefreshEntities();
            SetStatus("حُذفت الحصة المضافة — احفظ أو أعد الإضافة.", false);
        }

        /// <summary>
        /// Goes through the same confirm-and-save path as the main confirm button, so the user is
        /// asked to confirm here too.
        /// </summary>
        private void SaveMissingEditsButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmEditsButton_Click(sender, e);
        }

        /// <summary>
        /// Clears the tracking set and the dirty flag without touching _cells or the baseline.
        /// </summary>
        private void ResetManualEditState()
        {
            _unsavedInsertedActivityIds.Clear();
            _editsDirty = false;
            UpdateEditButtons();
        }

        /// <summary>
        /// Stores a clone as the baseline, so later edits to _cells do not change the revert
        /// target.
        /// </summary>
        private void CaptureBaselineFromCurrent()
        {
            _baselineCells = TimetableEditService.CloneAll(_cells);
            _editsDirty = false;
            UpdateEditButtons();
        }

        private void MarkEditsDirty()
        {
            _editsDirty = true;
            UpdateEditButtons();
        }

        /// <summary>
        /// Revert stays enabled whenever a baseline exists, even with no edits. The save-missing
        /// button is shown only for group timetables.
        /// </summary>
        private void UpdateEditButtons()
        {
            if (ConfirmEditsButton != null)
                ConfirmEditsButton.IsEnabled = !_busy && _editsDirty;
            if (RevertEditsButton != null)
                RevertEditsButton.IsEnabled = !_busy && (_editsDirty || _baselineCells.Count > 0);
            if (SaveMissingEditsButton == null)
                return;
            SaveMissingEditsButton.Visibility = (!_busy && _editsDirty && CurrentKind == TimetableKind.Group ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Clears any swap mode before opening the editor. Marking the event handled stops it from
        /// reaching other handlers.
        /// </summary>
        private void LessonCell_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!CanEditLessons || _busy)
                return;
            if (!(sender is Border border) || !(border.Tag is LessonCellInfo tag) || tag.Seed == null)
                return;
            ClearSwapMode();
            OpenLessonEditor(tag.Seed);
            e.Handled = true;
        }

        private void OpenLessonEditor(TimetableCell seed)
        {
            if (!CanEditLessons || seed == null || _cells.Count == 0)
                return;

            // Keeps only the active, named days and hours, in index order up to DayCount and
            // HourCount.
            var schedule = ScheduleService.Load();
            List<string> days = Enumerable.Range(0, schedule.DayCount)
                .Select(i => schedule.Days[i])
                .Where(d => d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                .Select(d => d.Name)
                .ToList();
            List<string> hours = Enumerable.Range(0, schedule.HourCount)
                .Select(i => schedule.Hours[i])
                .Where(h => h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                .Select(h => h.Name)
                .ToList();

            // Edits the first related cell found for the seed, or the seed itself when none is
            // found.
            TimetableCell target = TimetableEditService.FindRelated(_cells, seed).FirstOrDefault() ?? seed;

            // The dialog gets the live _cells list. After OK the page changes nothing itself: it
            // marks the edits dirty, refreshes, and picks its message from RoomOnly.
            LessonEditDialog dlg = new LessonEditDialog(_cells, target, days, hours);
            if (Application.Current?.MainWindow != null)
                dlg.Owner = Application.Current.MainWindow;
            if (!dlg.ShowDialog().GetValueOrDefault())
                return;

            MarkEditsDirty();
            RefreshEntities();
            SetStatus(dlg.RoomOnly
                ? "تم تغيير القاعة (غير محفوظ بعد — اضغط تأكيد التغييرات)."
                : "تم نقل الحصة (غير محفوظ بعد — اضغط تأكيد التغييرات).", false);
        }

        private void ConfirmEditsButton_Click(object sender, RoutedEventArgs e)
        {
            PersistManualEdits(askConfirm: true);
        }

        /// <summary>
        /// With nothing dirty, or no cells, it only shows an info message.
        /// </summary>
        private void PersistManualEdits(bool askConfirm)
        {
            if (!_editsDirty || _cells.Count == 0)
            {
                ZensalixDialog.Info("لا توجد تعديلات غير محفوظة.", "حصة");
            }
            else
            {
                if (askConfirm && !ZensalixDialog.Confirm("تأكيد حفظ التعديلات اليدوية على الجدول؟", "تأكيد التغييرات"))
                    return;
                try
                {
                    // A null result from Save keeps the current list. A failure in the generation
                    // store is ignored so the main save still counts.
                    _cells = TimetableService.Save(_cells) ?? _cells;
                    try
                    {
                        TimetableGenerationStore.UpdateActiveCells(_cells);
                    }
                    catch { }
                    // Picks the selected generation by index, or else the active one. It stores a
                    // clone of the saved cells there and marks it active.
                    TimetableGenerationInfo generation = _generations.FirstOrDefault(g => g.Index == _selectedGenerationIndex) ?? _generations.FirstOrDefault(g => g.IsActive);
                    if (generation != null)
                    {
                        generation.Cells = TimetableEditService.CloneAll(_cells);
                        generation.IsActive = true;
                    }
                    _editsDirty = false;
                    _unsavedInsertedActivityIds.Clear();
                    // Makes the saved state the new baseline, so a later revert returns to this
                    // saved table.
                    CaptureBaselineFromCurrent();
                    UpdateEditButtons();
                    RefreshEntities();
                    SetStatus("تم تأكيد وحفظ التعديلات.", false);
                    ZensalixDialog.Info("تم حفظ التعديلات.", "حصة");
                }
                catch (Exception ex)
                {
                    ZensalixDialog.Error("تعذر حفظ التعديلات: " + ex.Message, "حصة");
                }
            }
        }

        /// <summary>
        /// Restores a clone of the baseline, leaving the baseline itself intact, then saves it the
        /// same way a confirm does. The generation's IsActive flag is left unchanged.
        /// </summary>
        private void RevertEditsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_baselineCells.Count == 0)
            {
                ZensalixDialog.Warning("لا توجد حالة توليد أصلية للإرجاع إليها.", "حصة");
            }
            else
            {
                if (!ZensalixDialog.Confirm("إرجاع الجدول إلى حالته بعد التوليد؟ ستُلغى كل التعديلات اليدوية.", "إرجاع للتوليد"))
                    return;
                try
                {
                    _cells = TimetableEditService.CloneAll(_baselineCells);
                    _cells = TimetableService.Save(_cells) ?? _cells;
                    try
                    {
                        TimetableGenerationStore.UpdateActiveCells(_cells);
                    }
                    catch { }
                    TimetableGenerationInfo generation = _generations.FirstOrDefault(g => g.Index == _selectedGenerationIndex) ?? _generations.FirstOrDefault(g => g.IsActive);
                    if (generation != null)
                        generation.Cells = TimetableEditService.CloneAll(_cells);
                    _editsDirty = false;
                    _unsavedInsertedActivityIds.Clear();
                    UpdateEditButtons();
                    RefreshEntities();
                    SetStatus("تم الإرجاع إلى حالة ما بعد التوليد.", false);
                    ZensalixDialog.Info("تم الإرجاع إلى حالة التوليد الأصلية.", "حصة");
                }
                catch (Exception ex)
                {
                    ZensalixDialog.Error("تعذر الإرجاع: " + ex.Message, "حصة");
                }
            }
        }

        /// <summary>
        /// Returns true only for the two fixed period names in this order (previous, then current),
        /// compared ignoring case.
        /// </summary>
        private static bool IsPeriodBreak(string previousPeriod, string currentPeriod)
        {
            return string.Equals(previousPeriod, "صباحية", StringComparison.OrdinalIgnoreCase) && string.Equals(currentPeriod, "مسائية", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a row with a fixed height in device-independent units.
        /// </summary>
        private void AddFixedGridRow(double height)
        {
            TimetableGrid.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(height)
            });
        }

        /// <summary>
        /// Adds a star row that shares the remaining height equally with other star rows and is
        /// never shorter than 28.
        /// </summary>
        private void AddStarGridRow()
        {
            TimetableGrid.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(1.0, GridUnitType.Star),
                MinHeight = 28.0
            });
        }

        /// <summary>
        /// Builds a centered, bold, wrapping header label on a gradient background and puts it at
        /// the given row and column through Place.
        /// </summary>
        private void AddHeaderCell(string text, int row, int column)
        {
            Border border = new Border()
            {
                Background = new LinearGradientBrush(Color.FromRgb(15, 23, 42), Color.FromRgb(30, 58, 138), new Point(0.0, 0.0), new Point(1.0, 1.0)),
                CornerRadius = new CornerRadius(8.0),
                Margin = new Thickness(1.5),
                Padding = new Thickness(3.0, 1.0, 3.0, 1.0),
                Child = new TextBlock()
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11.0,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Place(border, row, column);
        }
    }
}
