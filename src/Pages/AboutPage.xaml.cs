/*
 * Code-behind for an information page. It supplies the title and subtitle that the page base
 * displays. Clicking the mail element or the website element hands the matching address to the
 * operating system's shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    /// <summary>صفحة «من نحن».</summary>
    public partial class AboutPage : PageBase
    {
        public override string PageTitle { get { return "من نحن"; } }
        public override string PageSubtitle { get { return "شركة الأمثلة للبرمجيات"; } }

        public AboutPage()
        {
            InitializeComponent();
        }

        private void Email_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUrl("mailto:contact@softhouse.example");
        }

        private void Website_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUrl("https://www.softhouse.example");
        }

        /// <summary>
        /// Shell execution lets the system's default handler open the address. Any failure, such as
        /// no handler being registered, is caught and shown as a warning dialog instead of
        /// propagating to the click handler.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                ZensalixDialog.Show("تعذّر فتح الرابط.", "حصة", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
