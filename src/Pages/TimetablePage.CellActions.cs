/*
 * Turns clicks, drags and drops on the timetable's lesson cells into cell selection, subject
 * highlighting, room and teacher dialogs, and lesson moves or swaps. The mouse-up handler reads
 * page-wide drag and pending-action fields and either dispatches a queued command through
 * HandleCellAction or toggles the selected cell. There are two highlight modes: one starts from a
 * source lesson (_swapSource) and one from an empty target slot (_swapEmptySlot). The toggles here
 * clear one field before setting the other, and ClearSwapModeVisualOnly resets both. Drag-over and
 * drop ask CanDropOrSwapLesson for a verdict, then change the shared _cells list through
 * TimetableEditService and tell the user to confirm the edits. When CanEditLessons is false, a
 * click only toggles subject highlighting.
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
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// The order of the checks decides what a release means: a started drag wins, then
        /// read-only mode, then a queued action, then an active highlight mode, then an empty cell,
        /// and only then an ordinary lesson click.
        /// </summary>
        private void LessonCell_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Once a drag has started, the drop handler owns the result, so the release only drops
            // the pending flags and leaves the event unhandled.
            if (_dragStarted)
            {
                _dragPending = false;
                _pendingCellAction = null;
                return;
            }

            // Only borders whose Tag is a LessonCellInfo are timetable cells; a release anywhere
            // else is ignored.
            if (!(sender is Border border) || !(border.Tag is LessonCellInfo info))
            {
                return;
            }

            // In read-only mode a click toggles the highlight of the cell's first subject.
            // Clicking the same subject again, compared case-insensitively, clears it. An empty
            // cell changes nothing but still marks the event handled.
            if (!CanEditLessons)
            {
                if (info.Subjects != null && info.Subjects.Length > 0)
                {
                    string subject = info.Subjects[0];
                    if (string.Equals(_highlightedSubject, subject, StringComparison.OrdinalIgnoreCase))
                    {
                        ClearSubjectHighlight();
                    }
                    else
                    {
                        ApplySubjectHighlight(subject);
                    }
                }

                e.Handled = true;
                return;
            }

            // The queued action name is consumed exactly once, and all drag state is reset before
            // dispatch, so a later plain click cannot replay the command.
            if (!string.IsNullOrEmpty(_pendingCellAction))
            {
                var action = _pendingCellAction;
                _pendingCellAction = null;
                _dragPending = false;
                _dragSeed = null;
                HandleCellAction(action, info);
                e.Handled = true;
                return;
            }

            // While a highlight mode is on, clicking an empty cell during source-lesson mode
            // clears everything. Any other click reselects, and SelectCell ends the mode through
            // ClearSwapModeVisualOnly.
            if (_swapSource != null || _swapEmptySlot != null)
            {
                _dragPending = false;
                _dragSeed = null;

                if (info.Seed == null && _swapSource != null)
                {
                    ClearCellSelection();
                }
                else
                {
                    SelectCell(info);
                }

                e.Handled = true;
                return;
            }

            // A cell with no seed or no subjects counts as empty. Selection is toggled by day and
            // hour identity, so clicking the already-selected slot deselects it.
            if (info.Seed == null || info.Subjects == null || info.Subjects.Length == 0)
            {
                _pendingCellAction = null;
                _dragPending = false;
                _dragSeed = null;
                if (_selectedCell != null
                    && string.Equals(_selectedCell.DayName, info.DayName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_selectedCell.HourName, info.HourName, StringComparison.OrdinalIgnoreCase))
                {
                    ClearCellSelection();
                }
                else
                {
                    SelectCell(info);
                }

                e.Handled = true;
                return;
            }

            // A release on a lesson cell without an armed press is ignored and left unhandled.
            if (!_dragPending)
            {
                return;
            }

            _dragPending = false;
            _dragSeed = null;

            // This is the same toggle rule as for empty cells: the same day and hour, compared
            // case-insensitively, clears the selection, and any other cell becomes selected.
            if (_selectedCell != null
                && string.Equals(_selectedCell.DayName, info.DayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_selectedCell.HourName, info.HourName, StringComparison.OrdinalIgnoreCase))
            {
                ClearCellSelection();
            }
            else
            {
                SelectCell(info);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Action names are matched case-insensitively, and an unrecognised name does nothing.
        /// "Swap" works on empty slots as well, where it enters incoming mode, while "Room" and
        /// "Teacher" need a lesson seed.
        /// </summary>
        private void HandleCellAction(string action, LessonCellInfo info)
        {
            if (!CanEditLessons || info == null)
            {
                return;
            }

            if (string.Equals(action, "Swap", StringComparison.OrdinalIgnoreCase))
            {
                if (info.Seed != null)
                {
                    ToggleSwapMode(info.Seed);
                }
                else
                {
                    ToggleEmptyIncomingMode(info);
                }
                return;
            }

            if (info.Seed == null)
            {
                return;
            }

            if (string.Equals(action, "Room", StringComparison.OrdinalIgnoreCase))
            {
                ShowRoomPicker(info.Seed);
                return;
            }

            if (string.Equals(action, "Teacher", StringComparison.OrdinalIgnoreCase))
            {
                ShowTeacherTimetable(info.Seed);
            }
        }

        /// <summary>
        /// The seed is normalised to the first cell that FindRelated returns, falling back to the
        /// seed itself, so the dialog works on a consistent cell of the lesson. The model is marked
        /// dirty and refreshed only when the dialog returns true.
        /// </summary>
        private void ShowRoomPicker(TimetableCell seed)
        {
            if (!CanEditLessons || seed == null || _cells.Count == 0)
            {
                return;
            }

            TimetableCell normalized = TimetableEditService.FindRelated(_cells, seed).FirstOrDefault() ?? seed;
            RoomPickDialog dialog = new RoomPickDialog(_cells, normalized);
            // The modal dialog is tied to the main window only when one exists; otherwise it opens
            // without an owner.
            Window owner = System.Windows.Application.Current?.MainWindow;
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            MarkEditsDirty();
            RefreshEntities();
            // ChangedCount chooses the wording: 3 gives the plural message containing "3", while
            // 1, and also 0, give the singular message.
            SetStatus(dialog.ChangedCount > 1
                ? "تم تغيير قاعات " + dialog.ChangedCount + " مواد (اضغط تأكيد التغييرات للحفظ)."
                : "تم تغيير القاعة (اضغط تأكيد التغييرات للحفظ).", false);
        }

        /// <summary>
        /// Selecting a cell ends any highlight mode first, then shows the action bar for this cell
        /// only.
        /// </summary>
        private void SelectCell(LessonCellInfo info)
        {
            if (!CanEditLessons || info == null)
            {
                return;
            }

            // إعادة تعيين الخلية تنهي أي وضع تبادل قديم.
            ClearSwapModeVisualOnly();
            _selectedCell = info;
            UpdateActionBarsVisibility();

            // An empty slot gets no subject highlight, only a hint that the swap button lists
            // lessons that can move here.
            if (info.Seed == null)
            {
                ClearSubjectHighlight();
                _selectedCell = info;
                UpdateActionBarsVisibility();
                SetStatus("خانة فارغة — ⇄ لإظهار الحصص التي يمكن نقلها إلى هنا، أو أفلت حصة للنقل.", false);
                return;
            }

            // For a lesson, the first subject is highlighted with keepSelection true, so
            // ApplySubjectHighlight does not clear swap state again; it then sets its own status
            // and action bars. A lesson without a usable subject only gets a status hint.
            string subject = info.Subjects != null && info.Subjects.Length > 0 ? info.Subjects[0] : null;
            if (!string.IsNullOrWhiteSpace(subject))
            {
                ApplySubjectHighlight(subject, keepSelection: true);
            }
            else
            {
                SetStatus("تم تعيين الخلية — ⇄ · قاعة · أستاذ، أو اسحب للنقل.", false);
            }
        }

        /// <summary>
        /// Swap visuals are reset before the selection is nulled, so the action bars and then the
        /// subject highlight are updated against the final state.
        /// </summary>
        private void ClearCellSelection()
        {
            ClearSwapModeVisualOnly();
            _selectedCell = null;
            UpdateActionBarsVisibility();
            ClearSubjectHighlight();
        }

        /// <summary>
        /// Each slot's action bar is shown only when its day and hour match the selected cell,
        /// ignoring case. Every other bar collapses, and all bars collapse when nothing is
        /// selected. Slots without an info object or bar are skipped.
        /// </summary>
        private void UpdateActionBarsVisibility()
        {
            foreach (Border slot in _slotBorders)
            {
                LessonCellInfo info = slot.Tag as LessonCellInfo;
                if (info == null || info.ActionBar == null)
                {
                    continue;
                }

                bool show = _selectedCell != null
                            && string.Equals(info.DayName, _selectedCell.DayName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(info.HourName, _selectedCell.HourName, StringComparison.OrdinalIgnoreCase);
                info.ActionBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The activation check runs before any argument checks, so an unactivated page returns
        /// even for a valid seed.
        /// </summary>
        private void ShowTeacherTimetable(TimetableCell seed)
        {
            if (!EnsureActivatedForSpecialViews())
            {
                return;
            }

            if (seed == null || _cells.Count == 0)
            {
                return;
            }

            // Teacher choices come from the normalised cell. No choices produces a warning, one
            // choice is used directly, and several choices open a picker.
            TimetableCell normalized = TimetableEditService.FindRelated(_cells, seed).FirstOrDefault() ?? seed;
            System.Collections.Generic.List<TimetableEditService.TeacherChoice> choices = TimetableEditService.GetTeacherChoices(_cells, normalized);
            if (choices.Count == 0)
            {
                ZensalixDialog.Warning("لا يوجد أستاذ مرتبط بهذه الحصة.", "حصة");
                return;
            }

            string selectedTeacher;
            if (choices.Count == 1)
            {
                selectedTeacher = choices[0].TeacherName;
            }
            else
            {
                TeacherPickDialog picker = new TeacherPickDialog(choices);
                Window owner = System.Windows.Application.Current?.MainWindow;
                if (owner != null)
                {
                    picker.Owner = owner;
                }

                // Cancelling the picker, or confirming without a non-blank teacher, aborts before
                // the timetable opens.
                if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedTeacher))
                {
                    return;
                }

                selectedTeacher = picker.SelectedTeacher;
            }

            // The teacher timetable receives the whole _cells list, so it reflects edits that have
            // not been saved yet.
            TeacherTimetableDialog timetable = new TeacherTimetableDialog(_cells, selectedTeacher);
            Window timetableOwner = System.Windows.Application.Current?.MainWindow;
            if (timetableOwner != null)
            {
                timetable.Owner = timetableOwner;
            }

            timetable.ShowDialog();
        }

        /// <summary>
        /// A drag is accepted only when editing is allowed, the page is not busy, a drag seed
        /// exists and the data carries the "TimetableLesson" format. Anything else shows the None
        /// effect.
        /// </summary>
        private void LessonCell_DragOver(object sender, DragEventArgs e)
        {
            if (!CanEditLessons || _busy || _dragSeed == null || !e.Data.GetDataPresent("TimetableLesson"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            Border border = sender as Border;
            if (!(border?.Tag is LessonCellInfo info))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            string reason;
            // The verdict sets both the cursor effect (Move or None) and a 2.5 border whose colour
            // depends on acceptance. DragLeave puts the base border back.
            bool canDrop = CanDropOrSwapLesson(_dragSeed, info, out reason);
            e.Effects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
            border.BorderBrush = canDrop
                ? new SolidColorBrush(Color.FromRgb(16, 185, 129))
                : new SolidColorBrush(Color.FromRgb(239, 68, 68));
            border.BorderThickness = new Thickness(2.5);
            e.Handled = true;
        }

        /// <summary>
        /// Restores the base brush and thickness stored on the cell's info when the pointer leaves.
        /// </summary>
        private void LessonCell_DragLeave(object sender, DragEventArgs e)
        {
            Border border = sender as Border;
            if (border?.Tag is LessonCellInfo info)
            {
                border.BorderBrush = info.BaseBorderBrush;
                border.BorderThickness = info.BaseBorderThickness;
            }
        }

        /// <summary>
        /// The guards from DragOver are repeated here rather than relying on the last drag-over
        /// result, but a rejection at this stage returns silently.
        /// </summary>
        private void LessonCell_Drop(object sender, DragEventArgs e)
        {
            if (!CanEditLessons || _busy || _dragSeed == null || !e.Data.GetDataPresent("TimetableLesson"))
            {
                return;
            }

            Border border = sender as Border;
            if (!(border?.Tag is LessonCellInfo info))
            {
                return;
            }

            // Drag colouring is removed before any warning dialog, so a refused drop does not
            // leave a coloured border behind.
            ClearDropHighlights();

            string reason;
            if (!CanDropOrSwapLesson(_dragSeed, info, out reason))
            {
                ZensalixDialog.Warning(string.IsNullOrWhiteSpace(reason) ? "لا يمكن وضع الحصة هنا." : reason, "حصة");
                e.Handled = true;
                return;
            }

            // Like the target, the dragged seed is normalised to its first related cell before the
            // service changes _cells.
            TimetableCell normalizedSeed = TimetableEditService.FindRelated(_cells, _dragSeed).FirstOrDefault() ?? _dragSeed;

            // An occupied target means a swap. SwapLessons returns a non-empty message on failure;
            // in that case nothing is marked dirty.
            if (info.Seed != null)
            {
                TimetableCell normalizedTarget = TimetableEditService.FindRelated(_cells, info.Seed).FirstOrDefault() ?? info.Seed;
                string swapMessage = TimetableEditService.SwapLessons(_cells, normalizedSeed, normalizedTarget);
                if (!string.IsNullOrEmpty(swapMessage))
                {
                    ZensalixDialog.Warning(swapMessage, "حصة");
                    e.Handled = true;
                    return;
                }

                ClearSwapModeVisualOnly();
                MarkEditsDirty();
                RefreshEntities();
                SetStatus("تم تبادل الحصتين بالسحب (اضغط تأكيد التغييرات للحفظ).", false);
                e.Handled = true;
                return;
            }

            // An empty target means moving the whole block of the lesson. Available rooms are
            // found for the target day and hour, given the block and the seed's RoomKey. The first
            // room, or null when none is found, is passed to MoveLesson.
            List<TimetableCell> block = TimetableEditService.FindLessonBlock(_cells, normalizedSeed);
            System.Collections.Generic.List<Room> availableRooms = TimetableEditService.GetAvailableRooms(
                _cells, info.DayName, info.HourName, block, TimetableEditService.RoomKey(normalizedSeed));
            Room preferredRoom = availableRooms.FirstOrDefault();
            string message = TimetableEditService.MoveLesson(_cells, normalizedSeed, info.DayName, info.HourName, preferredRoom);
            if (!string.IsNullOrEmpty(message))
            {
                ZensalixDialog.Warning(message, "حصة");
                e.Handled = true;
                return;
            }

            ClearSwapModeVisualOnly();
            MarkEditsDirty();
            RefreshEntities();
            SetStatus("تم نقل الحصة إلى " + info.DayName + " / " + info.HourName + " (اضغط تأكيد التغييرات للحفظ).", false);
            e.Handled = true;
        }

        /// <summary>
        /// reason starts empty, so callers never receive null. An empty target is judged by
        /// CanMoveLesson. An occupied target at the seed's own day and hour is refused. Otherwise
        /// the normalised target must pass CanSwapLessons. For example, dropping a lesson back onto
        /// its own day and hour gives the "same place" reason.
        /// </summary>
        private bool CanDropOrSwapLesson(TimetableCell seed, LessonCellInfo target, out string reason)
        {
            reason = string.Empty;
            if (seed == null || target == null)
            {
                reason = "هدف غير صالح.";
                return false;
            }

            if (target.Seed == null)
            {
                return TimetableEditService.CanMoveLesson(_cells, seed, target.DayName, target.HourName, out reason);
            }

            if (string.Equals(seed.DayName, target.DayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(seed.HourName, target.HourName, StringComparison.OrdinalIgnoreCase))
            {
                reason = "الحصة في نفس المكان.";
                return false;
            }

            TimetableCell normalizedTarget = TimetableEditService.FindRelated(_cells, target.Seed).FirstOrDefault() ?? target.Seed;
            if (!TimetableEditService.CanSwapLessons(_cells, seed, normalizedTarget))
            {
                reason = "لا يمكن التبادل مع هذه الحصة (تحقق من المدة والتفويج والتوفر).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A thin wrapper used by the highlight passes to test moving a lesson into an empty slot.
        /// </summary>
        private bool CanDropLesson(TimetableCell seed, string day, string hour, out string reason)
        {
            return TimetableEditService.CanMoveLesson(_cells, seed, day, hour, out reason);
        }

        /// <summary>
        /// Turns source-lesson mode on or off. Incoming mode is cleared first, so only one
        /// highlight mode holds state at a time.
        /// </summary>
        private void ToggleSwapMode(TimetableCell seed)
        {
            if (!CanEditLessons || seed == null)
            {
                ClearSwapModeVisualOnly();
                return;
            }

            _swapEmptySlot = null;

            TimetableCell normalizedSeed = TimetableEditService.FindRelated(_cells, seed).FirstOrDefault() ?? seed;

            // The same lesson is recognised by day, hour, teacher key and trimmed subject, all
            // compared case-insensitively. For example, "Math " and "math" with equal day, hour
            // and teacher count as the same, so a second press turns the mode off.
            if (_swapSource != null
                && string.Equals(_swapSource.DayName, normalizedSeed.DayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_swapSource.HourName, normalizedSeed.HourName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(TimetableEditService.TeacherKey(_swapSource), TimetableEditService.TeacherKey(normalizedSeed), StringComparison.OrdinalIgnoreCase)
                && string.Equals((_swapSource.Subject ?? string.Empty).Trim(), (normalizedSeed.Subject ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ClearSwapModeVisualOnly();
                // After the mode is turned off, the selected cell's subject highlight is
                // reapplied, because the reset restored every border to its base look.
                if (_selectedCell != null && !string.IsNullOrWhiteSpace(_highlightedSubject))
                {
                    ApplySubjectHighlight(_highlightedSubject, keepSelection: true);
                }
                SetStatus("أُلغي عرض الحصص الممكنة.", false);
                return;
            }

            _swapSource = normalizedSeed;
            ApplySwapHighlight();
        }

        /// <summary>
        /// Incoming mode is keyed by day and hour only. Pressing the same empty slot again turns it
        /// off and refreshes the action bars. Any other slot clears source mode and recomputes the
        /// candidates.
        /// </summary>
        private void ToggleEmptyIncomingMode(LessonCellInfo slot)
        {
            if (!CanEditLessons || slot == null)
            {
                ClearSwapModeVisualOnly();
                return;
            }

            if (_swapEmptySlot != null
                && string.Equals(_swapEmptySlot.DayName, slot.DayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_swapEmptySlot.HourName, slot.HourName, StringComparison.OrdinalIgnoreCase))
            {
                ClearSwapModeVisualOnly();
                if (_selectedCell != null)
                {
                    UpdateActionBarsVisibility();
                }
                SetStatus("أُلغي عرض الحصص الممكنة.", false);
                return;
            }

            _swapSource = null;
            _swapEmptySlot = slot;
            ApplyEmptyIncomingHighlight();
        }

        /// <summary>
        /// Both mode fields are always cleared, but borders are restyled only if a mode was active.
        /// This keeps a plain subject highlight from being wiped by an unrelated reset.
        /// </summary>
        private void ClearSwapModeVisualOnly()
        {
            bool hadSwap = _swapSource != null || _swapEmptySlot != null;
            _swapSource = null;
            _swapEmptySlot = null;

            if (!hadSwap)
            {
                return;
            }

            foreach (Border b in _slotBorders)
            {
                b.Opacity = 1;
                b.Effect = null;
                if (b.Tag is LessonCellInfo info)
                {
                    if (info.DashFrame != null)
                    {
                        info.DashFrame.Visibility = Visibility.Collapsed;
                    }

                    // A missing base brush falls back to the normal border. A default (all-zero)
                    // base thickness falls back to 1, so cells never lose their outline.
                    b.BorderBrush = info.BaseBorderBrush ?? _normalCellBorder;
                    b.BorderThickness = info.BaseBorderThickness.Equals(default(Thickness))
                        ? new Thickness(1)
                        : info.BaseBorderThickness;
                    // The hand cursor stays on lesson cells, and on every cell while editing is
                    // allowed.
                    b.Cursor = info.Seed != null || CanEditLessons ? Cursors.Hand : Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Delegates to the visual reset; it changes no timetable data.
        /// </summary>
        private void ClearSwapMode()
        {
            ClearSwapModeVisualOnly();
        }

        /// <summary>
        /// Works in two passes. The first pass collects candidate slot keys and counts distinct
        /// move and swap options; the second restyles every slot as source, candidate or dimmed.
        /// The duration is the number of hours in the source block, with a minimum of 1.
        /// </summary>
        private void ApplySwapHighlight()
        {
            if (_swapSource == null)
            {
                return;
            }

            HashSet<string> sourceHours = new HashSet<string>(
                TimetableEditService.GetBlockHourNames(TimetableEditService.FindLessonBlock(_cells, _swapSource), _swapSource),
                StringComparer.OrdinalIgnoreCase);
            string sourceDay = _swapSource.DayName ?? string.Empty;
            int duration = Math.Max(1, sourceHours.Count);
            HashSet<string> candidateSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenCandidateOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int moveOptionCount = 0;
            int swapOptionCount = 0;

            // لا يعرض النظام إلا أهدافاً تكافئ طول الكتلة. حصة مدتها ساعتان لا يُعرض
            // موضعها كخيار صالح باعتبارها هدف تبادل مع حصة مدتها ساعة واحدة.
            foreach (object child in _slotBorders)
            {
                if (!(child is Border b) || !(b.Tag is LessonCellInfo info))
                {
                    continue;
                }

                // Cells that belong to the source block itself are never candidates.
                if (string.Equals(info.DayName, sourceDay, StringComparison.OrdinalIgnoreCase)
                    && sourceHours.Contains(info.HourName ?? string.Empty))
                {
                    continue;
                }

                // An empty slot qualifies only if the move is allowed and GetMoveTargetHours
                // returns exactly the block's duration. Every hour it returns is marked, so one
                // option can light up several slots.
                if (info.Seed == null)
                {
                    string reason;
                    if (CanDropLesson(_swapSource, info.DayName, info.HourName, out reason))
                    {
                        List<string> targetHours = TimetableEditService.GetMoveTargetHours(_cells, _swapSource, info.DayName, info.HourName);
                        if (targetHours.Count == duration)
                        {
                            // The option key deduplicates counts. For a 2-hour block, if the empty
                            // slots H3 and H4 both return [H3,H4], the key "E|day|H3,H4" is added
                            // once and moveOptionCount grows by 1.
                            string optionKey = "E|" + info.DayName + "|" + string.Join(",", targetHours);
                            if (seenCandidateOptions.Add(optionKey))
                            {
                                moveOptionCount++;
                            }

                            foreach (string slotHour in targetHours)
                            {
                                candidateSlots.Add(SlotKey(info.DayName, slotHour));
                            }
                        }
                    }
                }
                else
                {
                    // An occupied slot is normalised and must pass CanSwapLessons with an equal
                    // block length. Its key uses the target's day and block hours, so each cell of
                    // a 2-hour target block maps to one swap option.
                    TimetableCell normalizedTarget = TimetableEditService.FindRelated(_cells, info.Seed).FirstOrDefault() ?? info.Seed;
                    if (TimetableEditService.CanSwapLessons(_cells, _swapSource, normalizedTarget))
                    {
                        List<string> targetHours = TimetableEditService.GetBlockHourNames(TimetableEditService.FindLessonBlock(_cells, normalizedTarget), normalizedTarget);
                        if (targetHours.Count == duration)
                        {
                            string optionKey = "S|" + normalizedTarget.DayName + "|" + string.Join(",", targetHours);
                            if (seenCandidateOptions.Add(optionKey))
                            {
                                swapOptionCount++;
                            }

                            foreach (string slotHour in targetHours)
                            {
                                candidateSlots.Add(SlotKey(normalizedTarget.DayName, slotHour));
                            }
                        }
                    }
                }
            }

            // The second pass clears effects and dash frames first, so marks left by subject
            // highlighting do not survive into swap mode.
            foreach (object child in _slotBorders)
            {
                if (!(child is Border b) || !(b.Tag is LessonCellInfo info))
                {
                    continue;
                }

                b.Effect = null;
                if (info.DashFrame != null)
                {
                    info.DashFrame.Visibility = Visibility.Collapsed;
                }

                string slotKey = SlotKey(info.DayName, info.HourName);
                bool isSource = string.Equals(info.DayName, sourceDay, StringComparison.OrdinalIgnoreCase)
                                && sourceHours.Contains(info.HourName ?? string.Empty);
                bool isCandidate = candidateSlots.Contains(slotKey);

                // The source gets its own border and glow. Candidates get the candidate border and
                // a hand cursor. Everything else keeps its base border at 0.4 opacity.
                if (isSource)
                {
                    b.BorderBrush = _swapSourceBorder;
                    b.BorderThickness = new Thickness(2.5);
                    b.Opacity = 1;
                    b.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = .3,
                        Color = Color.FromRgb(124, 58, 237)
                    };
                }
                else if (isCandidate)
                {
                    b.BorderBrush = _swapCandidateBorder;
                    b.BorderThickness = new Thickness(2.5);
                    b.Opacity = 1;
                    b.Cursor = Cursors.Hand;
                }
                else
                {
                    b.BorderBrush = info.BaseBorderBrush ?? _normalCellBorder;
                    b.BorderThickness = info.BaseBorderThickness.Equals(default(Thickness))
                        ? new Thickness(1)
                        : info.BaseBorderThickness;
                    b.Opacity = .4;
                    b.Cursor = info.Seed != null || CanEditLessons ? Cursors.Hand : Cursors.Arrow;
                }
            }

            // The block note appears only when the duration is greater than 1. The action bars are
            // refreshed afterwards, because the loops do not touch them.
            string blockNote = duration > 1 ? " (كتلة " + duration + " ساعات متتالية — لا يُعرض إلا هدف بنفس المدة)" : string.Empty;
            SetStatus("مواضع ممكنة: " + moveOptionCount + " للنقل، " + swapOptionCount + " للتبادل" + blockNote + " — اسحب وأفلت على المؤطّر (⇄ لإلغاء).", false);
            UpdateActionBarsVisibility();
        }

        /// <summary>
        /// The inverse of ApplySwapHighlight. It checks each lesson on the grid for whether it can
        /// move into the chosen empty slot, and marks that lesson's current hours as candidates.
        /// </summary>
        private void ApplyEmptyIncomingHighlight()
        {
            if (_swapEmptySlot == null)
            {
                return;
            }

            string targetDay = _swapEmptySlot.DayName ?? string.Empty;
            string targetHour = _swapEmptySlot.HourName ?? string.Empty;
            HashSet<string> candidateSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenDistinctBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = 0;

            foreach (object child in _lessonBorders)
            {
                if (!(child is Border b) || !(b.Tag is LessonCellInfo info) || info.Seed == null)
                {
                    continue;
                }

                TimetableCell normalizedSeed = TimetableEditService.FindRelated(_cells, info.Seed).FirstOrDefault() ?? info.Seed;
                List<string> sourceBlockHours = TimetableEditService.GetBlockHourNames(TimetableEditService.FindLessonBlock(_cells, normalizedSeed), normalizedSeed);

                // The key joins day, block hours, teacher key and trimmed subject, so a multi-hour
                // block drawn in several cells is tested and counted once.
                string blockKey = normalizedSeed.DayName + "|" + string.Join(",", sourceBlockHours) + "|"
                    + TimetableEditService.TeacherKey(normalizedSeed) + "|" + (normalizedSeed.Subject ?? string.Empty).Trim();

                string reason;
                // The key is added before the move checks, so a lesson that fails is also never
                // retested. It must pass CanDropLesson, and its target-hour count must equal its
                // block length (at least 1).
                if (!seenDistinctBlocks.Add(blockKey)
                    || !CanDropLesson(normalizedSeed, targetDay, targetHour, out reason)
                    || TimetableEditService.GetMoveTargetHours(_cells, normalizedSeed, targetDay, targetHour).Count != Math.Max(1, sourceBlockHours.Count))
                {
                    continue;
                }

                count++;
                foreach (string slotHour in sourceBlockHours)
                {
                    candidateSlots.Add(SlotKey(normalizedSeed.DayName, slotHour));
                }
            }

            // The empty slot itself is matched through SlotKey, so differences in case or padding
            // still identify it.
            string targetKey = SlotKey(targetDay, targetHour);

            foreach (object child in _slotBorders)
            {
                if (!(child is Border b) || !(b.Tag is LessonCellInfo info))
                {
                    continue;
                }

                b.Effect = null;
                if (info.DashFrame != null)
                {
                    info.DashFrame.Visibility = Visibility.Collapsed;
                }

                string slotKey = SlotKey(info.DayName, info.HourName);
                bool isTarget = string.Equals(slotKey, targetKey, StringComparison.OrdinalIgnoreCase);
                bool isCandidate = candidateSlots.Contains(slotKey);

                // The target slot gets the same border and glow that source mode gives its source;
                // candidate and dimmed slots are styled as in source mode.
                if (isTarget)
                {
                    b.BorderBrush = _swapSourceBorder;
                    b.BorderThickness = new Thickness(2.5);
                    b.Opacity = 1;
                    b.Cursor = Cursors.Hand;
                    b.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = .3,
                        Color = Color.FromRgb(124, 58, 237)
                    };
                }
                else if (isCandidate)
                {
                    b.BorderBrush = _swapCandidateBorder;
                    b.BorderThickness = new Thickness(2.5);
                    b.Opacity = 1;
                    b.Cursor = Cursors.Hand;
                }
                else
                {
                    b.BorderBrush = info.BaseBorderBrush ?? _normalCellBorder;
                    b.BorderThickness = info.BaseBorderThickness.Equals(default(Thickness))
                        ? new Thickness(1)
                        : info.BaseBorderThickness;
                    b.Opacity = .4;
                    b.Cursor = info.Seed != null || CanEditLessons ? Cursors.Hand : Cursors.Arrow;
                }
            }

            // With no movable lessons the status says so, but the target slot stays marked and
            // everything else stays dimmed.
            SetStatus(count > 0
                ? "حصص يمكن نقلها إلى هذه الخانة: " + count + " — اسحب الحصة وأفلتها هنا (⇄ لإلغاء)."
                : "لا توجد حصص يمكن نقلها إلى هذه الخانة حالياً (⇄ لإلغاء).", false);
            UpdateActionBarsVisibility();
        }

        /// <summary>
        /// Null parts become empty, both parts are trimmed, and the result is lowercased with
        /// invariant rules. For example, (" Mon ", "H1") and ("mon", "h1 ") both give "mon|h1".
        /// </summary>
        private static string SlotKey(string day, string hour)
        {
            return ((day ?? string.Empty).Trim() + "|" + (hour ?? string.Empty).Trim()).ToLowerInvariant();
        }

        /// <summary>
        /// Compares block durations from GetBlockDuration instead of hour lists, and reports a
        /// reason for each refusal.
        /// </summary>
        private bool IsSwapCandidate(LessonCellInfo info, out string reason)
        {
            reason = string.Empty;
            if (_swapSource == null || info == null)
            {
                reason = "لا توجد حصة مصدر.";
                return false;
            }

            int sourceDuration = TimetableEditService.GetBlockDuration(_cells, _swapSource);

            // For an empty cell, CanDropLesson's own reason is passed through. Only the hour-count
            // check writes a reason of its own.
            if (info.Seed == null)
            {
                // خلية فارغة: نقل شامل لكل ساعات الكتلة المتتالية.
                if (!CanDropLesson(_swapSource, info.DayName, info.HourName, out reason))
                {
                    return false;
                }

                if (TimetableEditService.GetMoveTargetHours(_cells, _swapSource, info.DayName, info.HourName).Count != sourceDuration)
                {
                    reason = "الموضع لا يستوعب كتلة الساعات المتتالية.";
                    return false;
                }

                return true;
            }

            TimetableCell normalizedTarget = TimetableEditService.FindRelated(_cells, info.Seed).FirstOrDefault() ?? info.Seed;
            int targetDuration = TimetableEditService.GetBlockDuration(_cells, normalizedTarget);
            // Durations must match before the swap check runs. For example, a 2-hour source
            // against a 1-hour target gives a reason containing "2 ↔ 1".
            if (targetDuration != sourceDuration)
            {
                reason = "لا يمكن التبادل مع حصة مدة مختلفة (" + sourceDuration + " ↔ " + targetDuration + ").";
                return false;
            }

            if (!TimetableEditService.CanSwapLessons(_cells, _swapSource, normalizedTarget))
            {
                reason = "لا يمكن التبادل مع هذه الحصة.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// In an active highlight mode the drag colouring overwrote candidate borders, so the whole
        /// mode highlight is rebuilt instead of the borders being reset.
        /// </summary>
        private void ClearDropHighlights()
        {
            // أثناء السحب الخارجي (خارج عرض التبادل) استعد الإطار الأصلي للخلايا فقط.
            if (_swapSource != null)
            {
                ApplySwapHighlight();
                return;
            }

            if (_swapEmptySlot != null)
            {
                ApplyEmptyIncomingHighlight();
                return;
            }

            // This reset walks the grid's children and restores each cell's stored base brush and
            // thickness, without substituting fallbacks for missing values.
            foreach (object child in TimetableGrid.Children)
            {
                if (!(child is Border b) || !(b.Tag is LessonCellInfo info))
                {
                    continue;
                }

                b.BorderBrush = info.BaseBorderBrush;
                b.BorderThickness = info.BaseBorderThickness;
            }
        }

        /// <summary>
        /// Without keepSelection, any highlight mode ends first. The recorded subject is what later
        /// clicks compare against to toggle, and what ToggleSwapMode reapplies.
        /// </summary>
        private void ApplySubjectHighlight(string subject, bool keepSelection = false)
        {
            if (!keepSelection)
            {
                ClearSwapModeVisualOnly();
            }

            _highlightedSubject = subject;
            string baseName = GetBaseSubjectName(subject);

            foreach (Border b in _lessonBorders)
            {
                if (!(b.Tag is LessonCellInfo info))
                {
                    continue;
                }

                // The exact match is tested first. The base-name match through GetBaseSubjectName
                // counts only for cells that did not match exactly, so a cell gets at most one of
                // the two styles.
                bool isExactMatch = info.Subjects.Any(s => string.Equals(s, subject, StringComparison.OrdinalIgnoreCase));
                bool isBaseMatch = !isExactMatch && info.Subjects.Any(s => string.Equals(GetBaseSubjectName(s), baseName, StringComparison.OrdinalIgnoreCase));

                if (info.DashFrame != null)
                {
                    info.DashFrame.Visibility = Visibility.Collapsed;
                }
                b.Effect = null;

                // Exact matches get a 2.5 border and a shadow. Base matches keep a 1-wide
                // transparent border with a dashed frame. All other cells are dimmed to 0.42 with
                // the normal border.
                if (isExactMatch)
                {
                    b.BorderBrush = _highlightCellBorder;
                    b.BorderThickness = new Thickness(2.5);
                    b.Opacity = 1;
                    b.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = .28,
                        Color = Color.FromRgb(15, 23, 42)
                    };
                }
                else if (isBaseMatch)
                {
                    // نفس المادة الأساسية (تفويجات مختلفة): إطار منقّط داخلي بدون تغيير سماكة المربض.
                    b.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    b.BorderThickness = new Thickness(1);
                    b.Opacity = 1;
                    if (info.DashFrame != null)
                    {
                        info.DashFrame.Stroke = _highlightCellBorder;
                        info.DashFrame.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    b.BorderBrush = _normalCellBorder;
                    b.BorderThickness = new Thickness(1);
                    b.Opacity = .42;
                }
            }

            // إظهار شريط التعديل للخلية المعيّنة.
            UpdateActionBarsVisibility();

            // The status shown here replaces the one SelectCell would otherwise set.
            SetStatus("تم تعيين الخلية — ⇄ للحصص الممكنة · قاعة · أستاذ · اسحب للنقل.", false);
        }
    }
}
