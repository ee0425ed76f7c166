/*
 * Shows the program's own message dialog in place of MessageBox. When called off the UI thread, it
 * re-runs itself through Dispatcher.Invoke and blocks the caller until the user closes the dialog.
 * The owner is the active window, or else the main window. Confirm, Info, Warning and Error are
 * fixed button and icon presets over Show.
 */
using System;
using System.Linq;
using System.Windows;
using Zensalix.Windows;

namespace Zensalix.Services
{
    /// <summary>
    /// The program's message box: shows ZensalixMessageDialog over the active window, on the UI
    /// thread whichever thread calls it.
    /// </summary>
    public static class ZensalixDialog
    {
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Show(message, title, buttons, image));

            var dialog = new ZensalixMessageDialog();
            dialog.Configure(message, title, buttons, image);
            var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app?.MainWindow;
            // A window that has never been shown cannot be an owner (WPF throws when one is
            // assigned), so a hidden candidate is skipped and the dialog opens without an owner.
            if (owner != null && owner != dialog && owner.IsVisible)
                dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static bool Confirm(string message, string title)
        {
            // Any result other than Yes counts as false, including whatever Result holds when the
            // dialog is closed some other way.
            return Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void Info(string message, string title)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Warning(string message, string title)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Error(string message, string title)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
