/*
 * Three modal WPF dialogs for teacher data. The counts dialog loads the stored per-subject teacher
 * counts and builds one digit-only box for each subject that appears in counts. On OK it re-checks
 * the saved assignments, clamps each value to 0–50, normalizes the social-studies entries in
 * place, and closes with true so the caller can read Counts. The edit dialog binds subject
 * checkboxes to a Teacher and copies them back only when that teacher has no timetable. The pick
 * dialog returns the trimmed name of the chosen teacher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    /// <summary>
    /// نافذة عدّ الأساتذة (شيتات عدد الأستاذات).
    /// </summary>
    public partial class TeacherCountsDialog : Window
    {
        /// <summary>
        /// Set once in the constructor from the integrity check; when true, the OK button and every
        /// generated input are disabled.
        /// </summary>
        private readonly bool _locked;
        public int[] Counts { get; private set; }

        /// <summary>
        /// Indexed by subject index. Slots for subjects that SubjectShowsInTeacherCounts rejects
        /// stay null, so every later loop must skip nulls.
        /// </summary>
        private readonly TextBox[] _inputs = new TextBox[SchoolConstants.SubjectCount];

        public TeacherCountsDialog()
        {
            InitializeComponent();
            // Must be loaded before BuildFields, because each box's initial text reads Counts[i]
            // for i up to SubjectCount - 1.
            Counts = SchoolDataService.LoadTeacherCounts();
            // The out message lm explains why editing is blocked and is shown in the hint text.
            _locked = !ReferentialIntegrity.CanApplyTeacherCounts(
                SchoolDataService.LoadAssignments(),
                out string lm);
            if (_locked)
            {
                LockHintText.Text = lm;
                LockHintText.Visibility = Visibility.Visible;
                OkButton.IsEnabled = false;
            }
            // Runs after _locked is assigned, because each box's IsEnabled is taken from it.
            BuildFields();
        }

        private void BuildFields()
        {
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (!SchoolConstants.SubjectShowsInTeacherCounts(i))
                    continue;

                var row = new Grid { Margin = new Thickness(8, 0, 8, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lbl = new TextBlock
                {
                    Text = SchoolConstants.TeacherCountDisplayName(i),
                    Style = (Style)FindResource("ZensalixFieldLabel"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(lbl, 0);
                row.Children.Add(lbl);

                var txt = new TextBox
                {
                    Style = (Style)FindResource("ZensalixInputBox"),
                    Text = Counts[i] == 0 ? string.Empty : Counts[i].ToString(),
                    Width = 88,
                    MinHeight = 40,
                    Padding = new Thickness(10, 6, 10, 6),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                    MaxLength = 2,
                    IsEnabled = !_locked,
                    ToolTip = "عدد الأساتذة (0–50)"
                };
                txt.PreviewTextInput += Count_PreviewTextInput;
                // Pasting does not raise PreviewTextInput, so pasted text needs its own digit
                // check.
                DataObject.AddPastingHandler(txt, Count_OnPaste);
                Grid.SetColumn(txt, 1);
                row.Children.Add(txt);

                _inputs[i] = txt;
                FieldsPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Rejects the whole text composition if any character is not a digit; a single bad
        /// character blocks the entire input.
        /// </summary>
        private static void Count_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        private static void Count_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Cancels the paste when no Unicode text is available, even after format conversion.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";

            // One non-digit character anywhere cancels the whole paste. For example, " 12" with a
            // leading space is refused outright rather than trimmed.
            foreach (char c in text)
            {
                if (!char.IsDigit(c))
                {
                    e.CancelCommand();
                    return;
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // When locked, the dialog closes as cancelled and nothing is saved.
            if (_locked)
            {
                DialogResult = false;
                return;
            }

            // Reloads the saved assignments at click time instead of reusing the result from the
            // constructor.
            if (!ReferentialIntegrity.CanApplyTeacherCounts(
                SchoolDataService.LoadAssignments(),
                out string message))
            {
                ZensalixDialog.Show(message, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (_inputs[i] == null)
                    continue;
                // Empty or unparsable text counts as 0.
                if (!int.TryParse(_inputs[i].Text, out var v))
                    v = 0;
                // Clamps to the range 0–50. For example, "75" becomes 50, "07" becomes 7 and an
                // empty box becomes 0.
                Counts[i] = Math.Max(0, Math.Min(50, v));
                // Writes the clamped value back into the box so it matches Counts; zero is shown
                // as empty, as in BuildFields.
                if (Counts[i] > 0)
                    _inputs[i].Text = Counts[i].ToString();
                else
                    _inputs[i].Text = string.Empty;
            }

            // Adjusts the already-clamped Counts array in place before the caller reads it.
            SchoolDataService.NormalizeSocialTeacherCounts(Counts);

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    /// <summary>
    /// نافذة إضافة / تعديل أستاذ بنظام الـ Chips.
    /// </summary>
    public partial class TeacherEditDialog : Window
    {
        /// <summary>
        /// True only for an existing teacher who already has a timetable. In that case OK leaves
        /// the subject flags untouched.
        /// </summary>
        private readonly bool _subjectsLocked;
        public Teacher ResultTeacher { get; private set; }

        public TeacherEditDialog() : this(null)
        { }

        private readonly CheckBox[] _checks = new CheckBox[SchoolConstants.SubjectCount];

        public TeacherEditDialog(Teacher existing)
        {
            InitializeComponent();

            // An existing Teacher is the same object the caller passed in, so OK changes it
            // directly. Cancel leaves its fields as they were.
            ResultTeacher = existing ?? new Teacher();
            var isNew = existing == null;

            Title             = isNew ? "إضافة أستاذ" : "تعديل أستاذ";
            HeaderTitle.Text  = isNew ? "إضافة أستاذ" : "تعديل أستاذ";
            OkButton.Content  = isNew ? "إضافة"       : "حفظ";

            // Computed before the checkboxes are built; once they exist, SetSubjectsEnabled can
            // disable them all together.
            _subjectsLocked = !isNew &&
                              ReferentialIntegrity.TeacherHasTimetable(ResultTeacher.Id, ResultTeacher.Name);

            // Indices 0 and 9 are bound to checkboxes declared in the window markup; the remaining
            // subjects get generated chips.
            BindSubject(ArCheck,  0);
            BindSubject(IslCheck, 9);
            BuildOtherSubjects();

            if (_subjectsLocked)
            {
                SubjectsLockedHint.Visibility = Visibility.Visible;
                SetSubjectsEnabled(false);
            }

            NameBox.Text  = ResultTeacher.Name;
            EmailBox.Text = ResultTeacher.Email;
            PhoneBox.Text = ResultTeacher.Phone;
        }

        /// <summary>
        /// يبني مربعات الاختيار للمواد الأخرى (ما عدا العربية والتربية الإسلامية).
        /// </summary>
        private void BuildOtherSubjects()
        {
            // Fixes the display order of the chips. A code that SubjectIndexByCode does not
            // resolve gives a negative index, which the loop skips, and index 7 is listed
            // directly.
            int[] order =
            {
                SchoolConstants.SubjectIndexByCode("FR"),
                SchoolConstants.SubjectIndexByCode("EN"),
                SchoolConstants.SubjectIndexByCode("AMZ"),
                SchoolConstants.SubjectIndexByCode("MATH"),
                SchoolConstants.SubjectIndexByCode("PHY"),
                SchoolConstants.SubjectIndexByCode("SNV"),
                7, // الاجتماعيات — بنعرضها كـ chip واحد
                SchoolConstants.SubjectIndexByCode("INFO"),
                SchoolConstants.SubjectIndexByCode("ART"),
                SchoolConstants.SubjectIndexByCode("SPO"),
            };

            foreach (int subIdx in order)
            {
                if (subIdx < 0) continue;
                // Index 7 gets a fixed label; every other chip uses its entry in SubjectNames.
                string display = subIdx == 7 ? "الاجتماعيات" : SchoolConstants.SubjectNames[subIdx];

                var chk = new CheckBox
                {
                    Content = display,
                    Style   = (Style)FindResource("SubjectChip")
                };
                BindSubject(chk, subIdx);
                SubjectsGrid.Children.Add(chk);
            }
        }

        private void BindSubject(CheckBox chk, int subjectIndex)
        {
            // Each checkbox starts from the teacher's current flag for that subject.
            chk.IsChecked = ResultTeacher.Subjects[subjectIndex];
            // Registers the checkbox under its subject index. Indices that are never bound stay
            // null and keep their old flag on OK.
            _checks[subjectIndex] = chk;
        }

        private void SetSubjectsEnabled(bool enabled)
        {
            foreach (var chk in _checks)
                if (chk != null)
                    chk.IsEnabled = enabled;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_subjectsLocked)
            {
                // Copies back only the bound indices; an unticked or indeterminate box is stored
                // as false.
                for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                    if (_checks[i] != null)
                        ResultTeacher.Subjects[i] = _checks[i].IsChecked == true;
                // Runs after the copy, so it works on the final flags in place.
                SchoolDataService.MarkSocialStudiesSubjects(ResultTeacher.Subjects);
            }

            // Trims each field and turns a null text into an empty string. An empty name is still
            // accepted.
            ResultTeacher.Name  = NameBox.Text?.Trim()  ?? string.Empty;
            ResultTeacher.Email = EmailBox.Text?.Trim() ?? string.Empty;
            ResultTeacher.Phone = PhoneBox.Text?.Trim() ?? string.Empty;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Escape cancels and Return confirms from anywhere in the window, including from inside a
        /// text box.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // The key event arguments are passed as the routed arguments; OkButton_Click does
                // not use them.
                OkButton_Click(sender, e);
                e.Handled = true;
            }
        }
    }

    public partial class TeacherPickDialog : Window
    {
        public string SelectedTeacher { get; private set; }

        public TeacherPickDialog(IList<TimetableEditService.TeacherChoice> choices)
        {
            InitializeComponent();
            // A null list is treated as empty, and null entries or entries with blank names are
            // dropped before display.
            var list = (choices ?? new List<TimetableEditService.TeacherChoice>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.TeacherName))
                .ToList();
            TeacherList.ItemsSource = list;
            // The first teacher is preselected so OK works at once; an empty list leaves nothing
            // selected.
            TeacherList.SelectedIndex = list.Count > 0 ? 0 : -1;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Accept();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TeacherList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Accept();
        }

        /// <summary>
        /// Shared by the OK button and a double-click. With no valid selection it shows a warning
        /// and the dialog stays open.
        /// </summary>
        private void Accept()
        {
            var choice = TeacherList.SelectedItem as TimetableEditService.TeacherChoice;
            if (choice == null ||
                string.IsNullOrWhiteSpace(choice.TeacherName))
            {
                MessageBox.Show("اختر أستاذاً من القائمة.", "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Stores the name without surrounding spaces.
            SelectedTeacher = choice.TeacherName.Trim();
            DialogResult = true;
        }
    }
}
