/*
 * Asks how many tables, or how many parallel seeds, to generate, within the inclusive range
 * MinCount to MaxCount. The constructor clamps the default and sets the texts for the chosen Mode.
 * OK parses the typed text with TryReadCount, and only a valid value is stored in Count before the
 * dialog closes with true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class GenerateCountDialog : Window
    {
        /// <summary>
        /// Inclusive bounds, used by Clamp, by TryReadCount and in the hint and error texts.
        /// </summary>
        public const int MinCount = 1;
        public const int MaxCount = 20;

        /// <summary>
        /// Holds the clamped default until OK accepts a typed value. After cancel it still holds
        /// that default.
        /// </summary>
        public int Count { get; private set; } = 1;

        /// <param name="mode">اختيار وضع التوليد المتعدد.</param>
        public GenerateCountDialog(Mode mode = Mode.SequentialTables, int defaultCount = 1)
        {
            InitializeComponent();
            // An out-of-range default is corrected rather than shown: 0 becomes 1, and 50 becomes
            // 20.
            Count = Clamp(defaultCount);
            ApplyMode(mode);
            CountBox.Text = Count.ToString();

            // Focus and select-all wait for Loaded, so typing replaces the prefilled number.
            Loaded += delegate
            {
                CountBox.Focus();
                CountBox.SelectAll();
            };
        }

        private void ApplyMode(Mode mode)
        {
            // Only ParallelSeeds gets the seed wording. Any other value uses the sequential-tables
            // texts.
            if (mode == Mode.ParallelSeeds)
            {
                Title = "عدد البذور";
                TitleText.Text = "توليد متعدد";
                HintText.Text =
                    "أدخل عدد البذور التي تُولَّد في نفس الوقت (من " + MinCount + " إلى " + MaxCount + "). "
                    + "كل بذرة تعمل بالتوازي، ويُعتمد أول جدول ناجح مع إيقاف الباقي.";
                CountLabel.Text = "عدد البذور المتوازية";
            }
            else
            {
                Title = "عدد الجداول";
                TitleText.Text = "توليد متعدد للجداول";
                HintText.Text =
                    "أدخل عدد الجداول المراد توليدها (من " + MinCount + " إلى " + MaxCount + "). "
                    + "بعد الانتهاء يمكنك التبديل بينها من شريط التوليدات.";
                CountLabel.Text = "عدد الجداول";
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input shows a warning and keeps the dialog open, with the text selected for
            // retyping.
            if (!TryReadCount(out var value))
            {
                ZensalixDialog.Show(
                    "أدخل عدداً صحيحاً بين " + MinCount + " و " + MaxCount + ".",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CountBox.Focus();
                CountBox.SelectAll();
                return;
            }

            Count = value;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
                return;
            }

            // Because this is the window's preview handler, Enter runs the OK path even when focus
            // is on the Cancel button.
            if (e.Key == Key.Enter)
            {
                OkButton_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rejects rather than corrects: "0", "21", "abc" and numbers too large for int all return
        /// false.
        /// </summary>
        private bool TryReadCount(out int value)
        {
            value = 0;
            if (!int.TryParse((CountBox.Text ?? string.Empty).Trim(), out value))
            {
                return false;
            }

            if (value < MinCount || value > MaxCount)
            {
                return false;
            }

            return true;
        }

        private static int Clamp(int value)
        {
            if (value < MinCount) return MinCount;
            if (value > MaxCount) return MaxCount;
            return value;
        }

        public enum Mode
        {
            SequentialTables,
            ParallelSeeds
        }
    }
}
