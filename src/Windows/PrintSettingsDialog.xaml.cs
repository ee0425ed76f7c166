/*
 * Edits which details appear on printed teacher and group timetables, and whether days run as rows
 * or columns. The constructor loads the saved settings through PrintSettingsService and mirrors
 * them into the check boxes and radios. OK builds a fresh settings object from the controls, saves
 * it and exposes it as Settings. Cancel and Escape leave Settings as loaded.
 */
using System.Windows;
using System.Windows.Input;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class PrintSettingsDialog : Window
    {
        public PrintContentSettings Settings { get; private set; }

        public PrintSettingsDialog()
        {
            InitializeComponent();
            Settings = PrintSettingsService.Load();
            TeacherSubjectCheck.IsChecked = Settings.TeacherShowSubject;
            TeacherRoomCheck.IsChecked = Settings.TeacherShowRoom;
            GroupTeacherCheck.IsChecked = Settings.GroupShowTeacher;
            GroupRoomCheck.IsChecked = Settings.GroupShowRoom;
            // Any layout other than DaysAsColumns checks the rows radio.
            if (Settings.TableLayout == PrintTableLayout.DaysAsColumns)
                LayoutDaysAsColumnsRadio.IsChecked = true;
            else
                LayoutDaysAsRowsRadio.IsChecked = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var s = new PrintContentSettings();
            // Comparing to true turns an unset (null) check box into false.
            s.TeacherShowSubject = TeacherSubjectCheck.IsChecked == true;
            s.TeacherShowRoom = TeacherRoomCheck.IsChecked == true;
            s.GroupShowTeacher = GroupTeacherCheck.IsChecked == true;
            s.GroupShowRoom = GroupRoomCheck.IsChecked == true;
            s.TableLayout = LayoutDaysAsColumnsRadio.IsChecked == true
                ? PrintTableLayout.DaysAsColumns
                : PrintTableLayout.DaysAsRows;
            Settings = s;
            PrintSettingsService.Save(Settings);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter reuses the OK path, so it also saves the settings.
                OkButton_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
