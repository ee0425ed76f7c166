using System.Runtime.CompilerServices;

namespace Zensalix.Helpers
{
    /// <summary>
    /// The pages' XAML names WPF-UI controls through its xmlns URI. The XAML parser maps that URI
    /// only from assemblies already loaded, so the Wpf.Ui assembly is loaded once before any window
    /// or page is created.
    /// </summary>
    public static class WpfUiHelper
    {
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // Touching a type loads its assembly; running the class constructor makes sure the
            // control's dependency properties are registered before XAML sets them.
            RuntimeHelpers.RunClassConstructor(typeof(Wpf.Ui.Controls.Button).TypeHandle);
            _loaded = true;
        }
    }
}
