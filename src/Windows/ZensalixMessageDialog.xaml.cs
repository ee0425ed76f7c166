/*
 * Presents a styled replacement for a message box. Configure sets the text, the title, and an
 * accent colour and icon chosen by MessageBoxImage, then builds buttons for the MessageBoxButton
 * value; the caller then shows the window. Each button's Tag holds its MessageBoxResult. Clicks,
 * Escape and Return all end in CloseWith, which records the result for Result and sets
 * DialogResult. An information-kind message beginning with a fixed prefix is restyled as a
 * success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zensalix.Windows
{
    public partial class ZensalixMessageDialog : Window
    {
        /// <summary>
        /// Stays MessageBoxResult.None, the enum default, if the window closes by any path other
        /// than CloseWith.
        /// </summary>
        private MessageBoxResult _result;

        public ZensalixMessageDialog()
        {
            InitializeComponent();
            Loaded += (_, __) => PlayEnterAnimation();
        }

        public MessageBoxResult Result => _result;

        public void Configure(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            // A null message is shown as empty. A blank title also falls back to KindTitle's
            // per-kind wording.
            MessageText.Text = message ?? string.Empty;
            // Ignore the default app title ("حصة").
            TitleText.Text = !string.IsNullOrWhiteSpace(title) && title != "حصة"
                ? title
                : KindTitle(image);
            // The window caption is always the app title; only the in-card TitleText varies.
            Title = "حصة";

            // ApplyKind must run before BuildButtons, because the primary button copies its colour
            // from AccentBar.Background.
            ApplyKind(image);

            // Success styling needs three things: an image that normalizes to Asterisk (so None
            // and unknown values qualify), a non-blank message, and text that starts with the
            // fixed prefix after leading whitespace. It then overwrites the colours and glyph
            // ApplyKind just set.
            if (NormalizeImage(image) == MessageBoxImage.Asterisk
                && !string.IsNullOrWhiteSpace(message)
                && message.TrimStart().StartsWith("تم", StringComparison.Ordinal))
            {
                ApplySuccess();
                // A caller-supplied title is kept; only a blank or default title becomes the
                // success title.
                if (title == "حصة" || string.IsNullOrWhiteSpace(title))
                {
                    TitleText.Text = "نجاح";
                }
            }

            BuildButtons(buttons);
        }

        private void ApplySuccess()
        {
            Color color = Color.FromRgb(46, 155, 87);
            SolidColorBrush brush = new SolidColorBrush(color);
            AccentBar.Background = brush;
            IconGlyph.Text = "\uE73E";
            IconGlyph.Foreground = brush;
            // Alpha 36 of 255 gives the badge a tint of the same colour at roughly 14% opacity
            // behind the glyph.
            IconBadge.Background = new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B));
        }

        private static string KindTitle(MessageBoxImage image)
        {
            switch (NormalizeImage(image))
            {
                case MessageBoxImage.Hand:
                    return "خطأ";
                case MessageBoxImage.Exclamation:
                    return "تنبيه";
                case MessageBoxImage.Question:
                    return "تأكيد";
                default:
                    return "إعلام";
            }
        }

        /// <summary>
        /// Error and Stop share Hand's value, Warning shares Exclamation's, and Information shares
        /// Asterisk's. The three checks therefore cover every alias, and None falls through to
        /// Asterisk.
        /// </summary>
        private static MessageBoxImage NormalizeImage(MessageBoxImage image)
        {
            if (image == MessageBoxImage.Hand) return MessageBoxImage.Hand;
            if (image == MessageBoxImage.Exclamation) return MessageBoxImage.Exclamation;
            if (image == MessageBoxImage.Question) return MessageBoxImage.Question;
            return MessageBoxImage.Asterisk;
        }

        private void ApplyKind(MessageBoxImage image)
        {
            Color accent;
            string glyph;

            switch (NormalizeImage(image))
            {
                case MessageBoxImage.Hand:
                    accent = Color.FromRgb(220, 68, 68);
                    glyph = "\uEA39";
                    break;
                case MessageBoxImage.Exclamation:
                    accent = Color.FromRgb(230, 126, 34);
                    glyph = "\uE7BA";
                    break;
                case MessageBoxImage.Question:
                    accent = Color.FromRgb(107, 77, 230);
                    glyph = "\uE9CE";
                    break;
                default:
                    accent = Color.FromRgb(47, 111, 237);
                    glyph = "\uE946";
                    break;
            }

            SolidColorBrush brush = new SolidColorBrush(accent);
            AccentBar.Background = brush;
            IconGlyph.Text = glyph;
            IconGlyph.Foreground = brush;
            IconBadge.Background = new SolidColorBrush(Color.FromArgb(36, accent.R, accent.G, accent.B));
        }

        private void BuildButtons(MessageBoxButton buttons)
        {
            // Clearing first stops repeated Configure calls from stacking buttons.
            ButtonsPanel.Children.Clear();

            switch (buttons)
            {
                case MessageBoxButton.YesNoCancel:
                    AddButton("نعم", MessageBoxResult.Yes, primary: true);
                    AddButton("لا", MessageBoxResult.No, primary: false);
                    AddButton("إلغاء", MessageBoxResult.Cancel, primary: false, isLast: true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("نعم", MessageBoxResult.Yes, primary: true);
                    AddButton("لا", MessageBoxResult.No, primary: false, isLast: true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton("موافق", MessageBoxResult.OK, primary: true);
                    AddButton("إلغاء", MessageBoxResult.Cancel, primary: false, isLast: true);
                    break;
                // MessageBoxButton.OK and any unlisted value fall back to a single OK button.
                default:
                    AddButton("حسناً", MessageBoxResult.OK, primary: true);
                    break;
            }
        }

        private void AddButton(string text, MessageBoxResult result, bool primary, bool isLast = false)
        {
            // Primary buttons have a wider minimum width (118 against 96). Every button except one
            // flagged isLast gets a 10-unit right margin as spacing. FindResource throws if the
            // named font or brush resource cannot be found.
            Button button = new Button
            {
                Content = text,
                Tag = result,
                MinWidth = primary ? 118 : 96,
                MinHeight = 40,
                Margin = new Thickness(0, 0, isLast ? 0 : 10, 0),
                Cursor = Cursors.Hand,
                FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(18, 8, 18, 8)
            };

            if (primary)
            {
                // Reusing AccentBar's brush makes the primary button match the kind or success
                // colour. The fixed colour is used only when that background is not a
                // SolidColorBrush.
                SolidColorBrush accent = AccentBar.Background as SolidColorBrush;
                Color c = accent != null ? accent.Color : Color.FromRgb(47, 111, 237);
                button.Background = new SolidColorBrush(c);
                button.Foreground = Brushes.White;
                button.BorderThickness = new Thickness(0);
            }
            else
            {
                button.Background = Brushes.White;
                button.Foreground = (Brush)FindResource("ZensalixTextDarkBrush");
                button.BorderBrush = (Brush)FindResource("ZensalixBorderBrush");
                button.BorderThickness = new Thickness(1);
            }

            // The template draws the background, border and padding set above through template
            // bindings on a rounded border, replacing the default button chrome.
            button.Template = CreatePillTemplate();
            button.Click += (_, __) => CloseWith(result);
            ButtonsPanel.Children.Add(button);

            if (primary)
            {
                button.Focus();
            }
        }

        private static ControlTemplate CreatePillTemplate()
        {
            // Builds a Border with corner radius 12 whose visuals are template-bound to the
            // button's own properties and which hosts a centred ContentPresenter. Hover lowers
            // opacity to 0.92 and pressing lowers it to 0.84; when both apply, the pressed trigger
            // wins because it is added later.
            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);

            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);

            border.AppendChild(presenter);
            template.VisualTree = border;

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92));
            template.Triggers.Add(hover);

            Trigger pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.84));
            template.Triggers.Add(pressed);

            return template;
        }

        private void CloseWith(MessageBoxResult result)
        {
            _result = result;
            // Yes and OK map to true, No and Cancel to false, so ShowDialog's bool tells accept
            // from decline while Result keeps the exact choice.
            DialogResult = result == MessageBoxResult.Yes || result == MessageBoxResult.OK;
            // Setting DialogResult already closes a modal window. Close covers a non-modal one,
            // and any exception it throws is swallowed.
            try
            {
                Close();
            }
            catch
            {
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape picks the most negative choice available: Cancel, then No, else OK.
            if (e.Key == Key.Escape)
            {
                if (HasResultButton(MessageBoxResult.Cancel))
                {
                    CloseWith(MessageBoxResult.Cancel);
                }
                else if (HasResultButton(MessageBoxResult.No))
                {
                    CloseWith(MessageBoxResult.No);
                }
                else
                {
                    CloseWith(MessageBoxResult.OK);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // This runs in the tunnelling preview phase and marks the key handled, so Return
                // chooses Yes, or OK in other layouts, even when another button has focus.
                if (HasResultButton(MessageBoxResult.Yes))
                {
                    CloseWith(MessageBoxResult.Yes);
                }
                else
                {
                    CloseWith(MessageBoxResult.OK);
                }
                e.Handled = true;
            }
        }

        private bool HasResultButton(MessageBoxResult result)
        {
            // The first pass matches by Tag, which every button from AddButton carries; the second
            // pass matches the fixed captions instead.
            foreach (object child in ButtonsPanel.Children)
            {
                object tag = ((Button)child).Tag;
                if (tag is MessageBoxResult r && r == result)
                {
                    return true;
                }
            }

            foreach (object child in ButtonsPanel.Children)
            {
                string label = ((Button)child).Content as string;
                if (result == MessageBoxResult.Yes && label == "نعم") return true;
                if (result == MessageBoxResult.No && label == "لا") return true;
                if (result == MessageBoxResult.Cancel && label == "إلغاء") return true;
                if (result == MessageBoxResult.OK && (label == "موافق" || label == "حسناً")) return true;
            }

            return false;
        }

        private void PlayEnterAnimation()
        {
            // The card grows from 0.94 to full size while the window fades in. With the default
            // fill behaviour, both animations hold their final value of 1 after they finish.
            DoubleAnimation scale = new DoubleAnimation(0.94, 1.0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);

            DoubleAnimation fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
