/*
 * Shows a title and body passed in by the caller, and reports the same two strings as the page
 * title and subtitle.
 */
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class PlaceholderPage : PageBase
    {
        private string PageTitleOverride { get; }
        private string PageSubtitleOverride { get; }

        /// <summary>
        /// The body text is also used as the subtitle, so a long body appears in full wherever the
        /// subtitle is shown.
        /// </summary>
        public PlaceholderPage(string title, string body)
        {
            InitializeComponent();
            PageTitleOverride = title;
            PageSubtitleOverride = body;
            TitleBlock.Text = title;
            BodyBlock.Text = body;
        }

        public override string PageTitle => PageTitleOverride;
        public override string PageSubtitle => PageSubtitleOverride;
    }
}
