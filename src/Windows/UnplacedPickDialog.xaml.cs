/*
 * Lets the user choose one unplaced lesson from a list for a given day and hour; the chosen item
 * is exposed through Selected when the dialog closes with true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zensalix.Services;

namespace Zensalix.Windows
{
    /// <summary>
    /// Picks one unplaced lesson to put into a specific free cell.
    /// </summary>
    public partial class UnplacedPickDialog : Window
    {
        /// <summary>
        /// Set only by Accept; it stays null after a cancel.
        /// </summary>
        public UnplacedActivity Selected
        {
            get;
            private set;
        }

        public UnplacedPickDialog(IList<UnplacedActivity> items, string day, string hour)
        {
            InitializeComponent();

            HintText.Text = "الأستاذ والقاعة متوفران في " + day + " / " + hour + ".";

            var safe = (items ?? new List<UnplacedActivity>()).Where(a => a != null).ToList();
            LessonList.ItemsSource = safe;
            // The first lesson is preselected so that OK works at once; an empty list leaves
            // nothing selected.
            LessonList.SelectedIndex = safe.Count > 0 ? 0 : -1;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Accept();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void LessonList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Accept();
        }

        private void Accept()
        {
            // OK and double-click both end up here. With no selection a message is shown and the
            // dialog stays open.
            Selected = LessonList.SelectedItem as UnplacedActivity;
            if (Selected == null)
            {
                MessageBox.Show("اختر حصة لإضافتها.", "حصة", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }
    }
}
