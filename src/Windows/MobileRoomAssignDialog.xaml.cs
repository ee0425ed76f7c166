/*
 * Asks the user how rooms for mobile groups are assigned during generation, in Fet mode or Program
 * mode. Two clickable cards set SelectedMode, and ApplySelection restyles them so the chosen card
 * stands out. Program is preselected by the constructor. SetMobileCount can replace the hint with
 * the number of groups found, and two help buttons show explanations of each mode. OK or Return
 * confirms, Cancel or Escape declines, and the caller then reads SelectedMode.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class MobileRoomAssignDialog : Window
    {
        /// <summary>
        /// Static brushes shared by all instances: one background and border pair marks the chosen
        /// card, the other the idle card.
        /// </summary>
        private static readonly Brush SelectedBg = new SolidColorBrush(Color.FromRgb(236, 253, 245));
        private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        private static readonly Brush IdleBg = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        private static readonly Brush IdleBorder = new SolidColorBrush(Color.FromRgb(203, 213, 225));

        /// <summary>
        /// Defaults to Program, and the constructor's ApplySelection highlights that card.
        /// </summary>
        public RoomAssignMode SelectedMode { get; private set; } = RoomAssignMode.Program;

        public MobileRoomAssignDialog()
        {
            InitializeComponent();
            ApplySelection();
        }

        public void SetMobileCount(int count)
        {
            // A zero or negative count leaves the hint text as the window defines it.
            if (count <= 0) return;
            HintText.Text = "وُجد " + count + " فوجاً متنقلاً (بدون قاعة ثابتة). اختر كيف تُعيَّن قاعات حصصها أثناء التوليد.";
        }

        private void FetOption_Click(object sender, MouseButtonEventArgs e)
        {
            SelectedMode = RoomAssignMode.Fet;
            ApplySelection();
        }

        private void ProgramOption_Click(object sender, MouseButtonEventArgs e)
        {
            SelectedMode = RoomAssignMode.Program;
            ApplySelection();
        }

        /// <summary>
        /// Both cards are styled from one flag, so exactly one of them shows the selected brushes.
        /// </summary>
        private void ApplySelection()
        {
            var isFet = SelectedMode == RoomAssignMode.Fet;
            FetOptionCard.Background = isFet ? SelectedBg : IdleBg;
            FetOptionCard.BorderBrush = isFet ? SelectedBorder : IdleBorder;
            ProgramOptionCard.Background = isFet ? IdleBg : SelectedBg;
            ProgramOptionCard.BorderBrush = isFet ? IdleBorder : SelectedBorder;
        }

        private void FetHelp_Click(object sender, RoutedEventArgs e)
        {
            // Marks the click handled so it is not processed further up the element tree.
            e.Handled = true;
            ZensalixDialog.Show(
                "تعيين القاعات عبر خوارزمية FET" + Environment.NewLine + Environment.NewLine +
                "محرك التوليد يختار قاعة لكل حصة أثناء الحل، بما في ذلك حصص الأفواج المتنقلة. " +
                "لا يُعتبر الجدول جاهزاً حتى تُسند قاعة لكل حصة." + Environment.NewLine + Environment.NewLine +
                "النتيجة أدق في توزيع القاعات وتجنّب التعارض، لكنها أبطأ لأن عدد القيود المكانية أكبر.",
                "شرح — عبر FET",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ProgramHelp_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ZensalixDialog.Show(
                "تعيين القاعات عبر البرنامج بعد التوليد" + Environment.NewLine + Environment.NewLine +
                "محرك التوليد يركّز على الأوقات والأساتذة دون إلزام قاعات للأفواج المتنقلة. " +
                "قاعات المخابر والرياضة والإعلام تبقى من اختصاص FET." + Environment.NewLine + Environment.NewLine +
                "يُفضَّل برمجة أعمال تطبيقية فيزياء وعلوم ثم التربية البدنية صباحاً لنفس الفوج حتى تُفرَّغ قاعته " +
                "للأفواج المتنقلة، دون إلزام تلك الساعات حتى لا يبطؤ التوليد." + Environment.NewLine + Environment.NewLine +
                "بعد نجاح التوليد يُسند للفوج المتنقل قاعة فوج يدرس تربية بدنية في كتلة حصتين متتاليتين " +
                "ص1–ص2 ثم ص3–ص4 (ومثلهما مساءً). إن لم توجد تربية بدنية في تلك الكتلة تُؤخذ قاعة فوج في " +
                "أعمال تطبيقية فيزياء أو علوم، حتى لا تُوزَّع الحصتين على قاعتين متفرقتين." + Environment.NewLine + Environment.NewLine +
                "في اليوم الذي لا يعمل فيه أستاذ التربية البدنية تُفضَّل ط.ب فيزياء/علوم في كل الحصص، " +
                "وفي اليوم الذي لا يعمل فيه أساتذة الفيزياء والعلوم تُفضَّل التربية البدنية في كل الحصص " +
                "(بما فيها الحصتين الأولى والثانية)." + Environment.NewLine + Environment.NewLine +
                "أعمال موجهة الرابعة متوسط (رياضيات/عربية) تبدأ بنفس نظام التربية البدنية: ص1 أو ص3، " +
                "ومساءً م1 أو م2 أو م3." + Environment.NewLine + Environment.NewLine +
                "الهدف تسريع إنتاج الجداول عندما تكثر الأفواج المتنقلة.",
                "شرح — عبر البرنامج",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Handling keys on the window's preview event catches them before the focused control
        /// does: Escape cancels and Return confirms with the current SelectedMode.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                DialogResult = true;
                e.Handled = true;
            }
        }
    }
}
