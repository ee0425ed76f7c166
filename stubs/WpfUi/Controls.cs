// Stand-in for the WPF-UI library (Wpf.Ui), which the package registry here does not serve.
// It holds only the members that Telvoro uses; each control behaves as the plain WPF control
// it stands for.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Info,
        Dark,
        Light,
        Danger,
        Success,
        Caution,
        Transparent,
    }

    public enum SymbolRegular
    {
        Empty,
        Save12,
    }

    public enum WindowBackdropType
    {
        None,
        Auto,
        Mica,
        Acrylic,
        Tabbed,
    }

    public enum NumberBoxSpinButtonPlacementMode
    {
        Hidden,
        Compact,
        Inline,
    }

    /// <summary>
    /// Appearance and Icon are only stored in this stub, and the plain WPF button ignores them; a
    /// WPF-UI Button changes its colours with Appearance and draws the Icon.
    /// </summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(object), typeof(Button), new PropertyMetadata(null));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
        /// <summary>
        /// Only stored here, and the plain TextBox template never shows it; a WPF-UI TextBox
        /// displays the placeholder while the box is empty.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }

    /// <summary>A text box that holds a number within [Minimum, Maximum]; empty text is a null Value.</summary>
    public class NumberBox : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumberBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue, OnRangeChanged));

        /// <summary>
        /// Stored but never drawn: this stub shows no spin buttons, unlike WPF-UI's NumberBox.
        /// </summary>
        public static readonly DependencyProperty SpinButtonPlacementModeProperty = DependencyProperty.Register(
            nameof(SpinButtonPlacementMode), typeof(NumberBoxSpinButtonPlacementMode), typeof(NumberBox),
            new PropertyMetadata(NumberBoxSpinButtonPlacementMode.Inline));

        private bool _syncing;

        public event RoutedEventHandler ValueChanged;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public NumberBoxSpinButtonPlacementMode SpinButtonPlacementMode
        {
            get => (NumberBoxSpinButtonPlacementMode)GetValue(SpinButtonPlacementModeProperty);
            set => SetValue(SpinButtonPlacementModeProperty, value);
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var box = (NumberBox)d;
            if (!(baseValue is double v)) return null;
            if (v < box.Minimum) v = box.Minimum;
            if (v > box.Maximum) v = box.Maximum;
            return v;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumberBox)d;
            box.SyncText();
            box.ValueChanged?.Invoke(box, new RoutedEventArgs());
        }

        private void SyncText()
        {
            if (_syncing) return;
            _syncing = true;
            Text = Value.HasValue ? Value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            _syncing = false;
        }

        protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing) return;
            _syncing = true;
            var text = (Text ?? string.Empty).Trim();
            if (text.Length == 0)
                Value = null;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                Value = v;
            _syncing = false;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            SyncText();
        }
    }

    /// <summary>
    /// Empty body: it has none of the Header or Icon properties that WPF-UI's CardControl has.
    /// </summary>
    public class CardControl : System.Windows.Controls.ContentControl
    {
    }

    /// <summary>
    /// Symbol draws nothing in this stub; a WPF-UI SymbolIcon shows the symbol's glyph.
    /// </summary>
    public class SymbolIcon : System.Windows.Controls.TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.Empty));

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }
    }
}

namespace Wpf.Ui.Appearance
{
    using Wpf.Ui.Controls;

    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast,
    }

    public static class ApplicationThemeManager
    {
        public static ApplicationTheme Current { get; private set; } = ApplicationTheme.Unknown;

        /// <summary>Records the theme; the stand-in draws with plain WPF styles, so nothing else changes.</summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            Current = theme;
        }
    }
}
