using System.Windows;
using System.Windows.Media;

namespace Zensalix.Helpers
{
    /// <summary>
    /// Gives the app the user's Windows accent colour. Only the accent brush changes; every other
    /// colour comes from app.xaml.
    /// </summary>
    public static class SystemThemeHelper
    {
        private const string AccentBrushKey = "ZensalixAccentBrush";

        /// <summary>
        /// Sets ZensalixAccentBrush from SystemParameters.WindowGlassColor. When there is no
        /// application, the system gives no colour (fully transparent) or reading it fails, the
        /// brush from app.xaml stays.
        /// </summary>
        public static void ApplyAccentColor()
        {
            var app = Application.Current;
            if (app == null) return;
            Color accent;
            try
            {
                accent = SystemParameters.WindowGlassColor;
            }
            catch
            {
                return;
            }
            if (accent.A == 0) return;
            // The glass colour may be semi-transparent; the accent is drawn opaque, under white
            // text on buttons.
            var brush = new SolidColorBrush(Color.FromRgb(accent.R, accent.G, accent.B));
            brush.Freeze();
            app.Resources[AccentBrushKey] = brush;
        }
    }
}
