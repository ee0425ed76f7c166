#pragma warning disable 1591

namespace Zensalix {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : System.Windows.Application {
        
        private bool _contentLoaded;
        
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e) {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Zensalix.Helpers.WpfUiHelper.EnsureLoaded();
            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            Zensalix.Helpers.SystemThemeHelper.ApplyAccentColor();
            ApplyCairoFontsAppWide();
            try {
                Zensalix.Services.Access.AccessDb.EnsureReady();
                Zensalix.Services.AppPaths.EnsureWorkDirectories();
                Zensalix.Services.DatabaseBackupService.BeginSession();
                System.Threading.Tasks.Task.Run(() => {
                    try {
                        Zensalix.Services.WorkCleanupService.AutoPrune();
                    } catch {
                    }
                });
                System.Threading.Tasks.Task.Run(() => {
                    try {
                        Zensalix.Services.DatabaseBackupService.RunAutoBackupIfDue();
                    } catch {
                    }
                });
            } catch (System.Exception ex) {
                Zensalix.Services.ZensalixDialog.Show("تعذّر تجهيز قاعدة البيانات:\n" + ex.Message, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown();
                return;
            }
            if (Zensalix.Services.AppExpiryService.BlockIfExpired()) {
                return;
            }
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            Zensalix.Views.LoginWindow loginWindow = new Zensalix.Views.LoginWindow();
            if (!loginWindow.ShowDialog().GetValueOrDefault()) {
                Shutdown();
                return;
            }
            try {
                Zensalix.Views.MainWindow mainWindow = new Zensalix.Views.MainWindow();
                MainWindow = mainWindow;
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
            } catch (System.Exception ex) {
                Zensalix.Services.ZensalixDialog.Show("تعذّر فتح النافذة الرئيسية:\n" + ex.Message + "\n\n" + ex.StackTrace, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown();
            }
        }
        
        private void ApplyCairoFontsAppWide() {
            string fontPath = System.IO.Path.Combine(Zensalix.Services.AppPaths.AppDirectory, "Assets", "Fonts", "Cairo.ttf");
            System.Windows.Media.FontFamily uiFont;
            System.Windows.Media.FontFamily titleFont;
            if (System.IO.File.Exists(fontPath)) {
                System.Uri fontUri = new System.Uri(fontPath, System.UriKind.Absolute);
                uiFont = new System.Windows.Media.FontFamily(fontUri, "./#Cairo");
                titleFont = new System.Windows.Media.FontFamily(fontUri, "./#Cairo SemiBold");
            } else {
                uiFont = new System.Windows.Media.FontFamily("pack://application:,,,/Assets/Fonts/#Cairo");
                titleFont = new System.Windows.Media.FontFamily("pack://application:,,,/Assets/Fonts/#Cairo SemiBold");
            }
            Resources["ZensalixFontUi"] = uiFont;
            Resources["ZensalixFontTitle"] = titleFont;
            SetImplicitFont(typeof(System.Windows.Window), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.Control), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.TextBlock), System.Windows.Controls.TextBlock.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Documents.TextElement), System.Windows.Documents.TextElement.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.Label), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.DataGrid), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.ListBox), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.ListView), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.TreeView), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.Menu), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.ToolTip), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.GroupBox), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
            SetImplicitFont(typeof(System.Windows.Controls.TabControl), System.Windows.Controls.Control.FontFamilyProperty, uiFont);
        }
        
        private void SetImplicitFont(System.Type targetType, System.Windows.DependencyProperty fontProperty, System.Windows.Media.FontFamily font) {
            System.Windows.Style existing = Resources[targetType] as System.Windows.Style;
            System.Windows.Style style = existing != null ? new System.Windows.Style(targetType, existing) : new System.Windows.Style(targetType);
            style.Setters.Add(new System.Windows.Setter(fontProperty, font));
            Resources[targetType] = style;
        }
        
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            Zensalix.Services.ZensalixDialog.Show("حدث خطأ غير متوقع:\n" + e.Exception.Message, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            e.Handled = true;
        }
        
        private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e) {
            System.Exception ex = e.ExceptionObject as System.Exception;
            if (ex != null) {
                Zensalix.Services.ZensalixDialog.Show("حدث خطأ جسيم:\n" + ex.Message, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        protected override void OnExit(System.Windows.ExitEventArgs e) {
            Zensalix.Services.DatabaseBackupService.RunBackupOnExitIfNeeded();
            base.OnExit(e);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.29.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);
            System.Uri resourceLocater = new System.Uri("/Telvoro;V3.0.0.0;component/app.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.29.0")]
        public static void Main() {
            Zensalix.App app = new Zensalix.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

namespace XamlGeneratedNamespace {
    
    
    /// <summary>
    /// GeneratedInternalTypeHelper
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.29.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class GeneratedInternalTypeHelper : System.Windows.Markup.InternalTypeHelper {
        
        /// <summary>
        /// CreateInstance
        /// </summary>
        protected override object CreateInstance(System.Type type, System.Globalization.CultureInfo culture) {
            return System.Activator.CreateInstance(type, ((System.Reflection.BindingFlags)(((System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public) 
                            | System.Reflection.BindingFlags.NonPublic) 
                            | System.Reflection.BindingFlags.CreateInstance)), null, null, culture);
        }
        
        /// <summary>
        /// GetPropertyValue
        /// </summary>
        protected override object GetPropertyValue(System.Reflection.PropertyInfo propertyInfo, object target, System.Globalization.CultureInfo culture) {
            return propertyInfo.GetValue(target, System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// SetPropertyValue
        /// </summary>
        protected override void SetPropertyValue(System.Reflection.PropertyInfo propertyInfo, object target, object value, System.Globalization.CultureInfo culture) {
            propertyInfo.SetValue(target, value, System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// CreateDelegate
        /// </summary>
        protected override System.Delegate CreateDelegate(System.Type delegateType, object target, string handler) {
            return ((System.Delegate)(target.GetType().InvokeMember("_CreateDelegate", ((System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance) 
                            | System.Reflection.BindingFlags.NonPublic), null, target, new object[] {
                        delegateType,
                        handler})));
        }
        
        /// <summary>
        /// AddEventHandler
        /// </summary>
        protected override void AddEventHandler(System.Reflection.EventInfo eventInfo, object target, System.Delegate handler) {
            eventInfo.AddEventHandler(target, handler);
        }
    }
}
