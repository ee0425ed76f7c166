/*
 * Base for pages shown by MainWindow: it stretches the page horizontally and aligns it to the top,
 * and it supplies an empty title and subtitle. Its OnNavigatedTo does nothing; MainWindow calls it
 * when the data has changed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zensalix.Views
{
    public class PageBase : UserControl
    {
        public PageBase()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;
            MinWidth = 0;
        }

        public virtual string PageTitle => string.Empty;
        public virtual string PageSubtitle => string.Empty;
        public virtual void OnNavigatedTo()
        {
        }
    }
}
