/*
 * Edits two kinds of school data on one page: the institution's contact details and the number of
 * groups per level. A mode switch shows one panel at a time and reloads that panel's data from
 * storage, so any unsaved edits in it are lost. The constructor builds one coloured card with a
 * number spinner for each level and keeps the spinners in an array. Loading, totalling and saving
 * all walk that array by level index. Institution details go through InstitutionService and group
 * counts through SchoolDataService, and each save is confirmed with a dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using MsBrushes = System.Windows.Media.Brushes;

namespace Zensalix.Pages
{
    public partial class InstitutionPage : PageBase
    {
        private enum InstMode { Institution, Groups }

        /// <summary>
        /// Indexed by level number, so this array and LevelShort need at least
        /// SchoolConstants.LevelCount entries or BuildGroupCards throws.
        /// </summary>
        private static readonly System.Windows.Media.Color[] LevelColors =
        {
            System.Windows.Media.Color.FromRgb(37, 99, 235),   // blue
            System.Windows.Media.Color.FromRgb(5, 150, 105),   // emerald
            System.Windows.Media.Color.FromRgb(234, 88, 12),   // orange
            System.Windows.Media.Color.FromRgb(124, 58, 237),  // violet
        };
        private static readonly string[] LevelShort = { "السنة الأولى", "السنة الثانية", "السنة الثالثة", "السنة الرابعة" };

        /// <summary>
        /// Filled by BuildGroupCards in the constructor; LoadGroups, UpdateTotal and the save
        /// handler assume every slot is set.
        /// </summary>
        private readonly Wpf.Ui.Controls.NumberBox[] _spinners = new Wpf.Ui.Controls.NumberBox[SchoolConstants.LevelCount];
        private InstMode _mode = InstMode.Institution;

        public override string PageTitle => "المؤسسة والأفواج";
        public override string PageSubtitle => "بيانات المتوسطة وتعيين عدد الأفواج لكل مستوى";

        public InstitutionPage()
        {
            InitializeComponent();
            // Cards must exist before any load, since LoadGroups writes into _spinners.
            BuildGroupCards();
            ApplyModeUi();
        }

        /// <summary>
        /// Lets other code open the page directly on the groups panel.
        /// </summary>
        public void ShowGroupsMode() => SetMode(InstMode.Groups);

        /// <summary>
        /// Refreshes both panels on each visit, so whichever mode is showing holds stored data.
        /// </summary>
        public override void OnNavigatedTo()
        {
            LoadInstitution();
            LoadGroups();
        }

        private void ModeInstitutionBtn_Click(object sender, RoutedEventArgs e) => SetMode(InstMode.Institution);
        private void ModeGroupsBtn_Click(object sender, RoutedEventArgs e) => SetMode(InstMode.Groups);

        private void SetMode(InstMode mode)
        {
            _mode = mode;
            ApplyModeUi();
            // Reloading replaces any unsaved edits in the panel just shown.
            if (_mode == InstMode.Institution) LoadInstitution();
            else LoadGroups();
        }

        private void ApplyModeUi()
        {
            // Active and inactive buttons differ only in background; both foregrounds use the same
            // dark green.
            var active = new SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 247, 208));
            var activeFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 83, 45));
            var inactive = new SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172));
            var inactiveFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 83, 45));

            if (_mode == InstMode.Institution)
            {
                ModeInstitutionBtn.Background = active;
                ModeInstitutionBtn.Foreground = activeFg;
                ModeGroupsBtn.Background = inactive;
                ModeGroupsBtn.Foreground = inactiveFg;
                ModeTitleText.Text = "معلومات المؤسسة";
                ModeHintText.Text = "الاسم، الولاية، البلدية، ورقم الهاتف";
            }
            else
            {
                ModeGroupsBtn.Background = active;
                ModeGroupsBtn.Foreground = activeFg;
                ModeInstitutionBtn.Background = inactive;
                ModeInstitutionBtn.Foreground = inactiveFg;
                ModeTitleText.Text = "تعيين الأفواج";
                ModeHintText.Text = "عدد الأفواج لكل مستوى من الأولى إلى الرابعة";
            }

            InstitutionPanel.Visibility = _mode == InstMode.Institution ? Visibility.Visible : Visibility.Collapsed;
            GroupsPanelHost.Visibility = _mode == InstMode.Groups ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LoadInstitution()
        {
            var inst = InstitutionService.Load();
            NameBox.Text = inst.Name;
            WilayaBox.Text = inst.Wilaya;
            CommuneBox.Text = inst.Commune;
            PhoneBox.Text = inst.Phone;
        }

        private void SaveInstitutionButton_Click(object sender, RoutedEventArgs e)
        {
            // Each field is trimmed and a null Text becomes an empty string, so the saved record
            // never holds null.
            InstitutionService.Save(new InstitutionInfo
            {
                Name = NameBox.Text?.Trim() ?? string.Empty,
                Wilaya = WilayaBox.Text?.Trim() ?? string.Empty,
                Commune = CommuneBox.Text?.Trim() ?? string.Empty,
                Phone = PhoneBox.Text?.Trim() ?? string.Empty,
            });
            ZensalixDialog.Show("تم حفظ معلومات المؤسسة.", "حصة", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BuildGroupCards()
        {
            GroupsCardsHost.Children.Clear();

            for (int i = 0; i < SchoolConstants.LevelCount; i++)
            {
                var color = LevelColors[i];
                // Margins assume a two-by-two layout. Level 0 gets (0,0,6,6), level 1 gets
                // (6,0,0,6), level 2 gets (0,6,6,0) and level 3 gets (6,6,0,0). That leaves a
                // 12-unit gap between neighbours and none on the outer edges.
                var margin = new Thickness(i % 2 == 0 ? 0 : 6, i < 2 ? 0 : 6, i % 2 == 0 ? 6 : 0, i < 2 ? 6 : 0);

                // Background alpha 0.10 becomes 25 of 255 and border alpha 0.45 becomes 114,
                // giving a faint wash of the level colour with a stronger edge.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14),
                    Margin = margin,
                    Background = SoftBrush(color, 0.10),
                    BorderBrush = SoftBrush(color, 0.45),
                    BorderThickness = new Thickness(1.5),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 12,
                        ShadowDepth = 1,
                        Opacity = 0.1,
                        Direction = 270,
                        Color = color,
                    },
                };

                var stack = new StackPanel();

                var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                nameRow.Children.Add(new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                });
                // The title uses the level colour darkened by a quarter; FindResource throws if
                // the named font or brush resource is missing.
                nameRow.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = LevelShort[i],
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Darken(color, 0.25)),
                    FontFamily = (FontFamily)FindResource("ZensalixFontTitle"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                stack.Children.Add(nameRow);

                // The smaller line joins the level code and the full level name from
                // SchoolConstants.
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = SchoolConstants.LevelCodes[i] + "  ·  " + SchoolConstants.LevelNames[i],
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 10),
                    Foreground = (System.Windows.Media.Brush)FindResource("ZensalixTextMutedBrush"),
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    TextWrapping = TextWrapping.Wrap,
                });

                // Each spinner accepts 0 to 30 groups; an empty spinner shows the placeholder and
                // counts as 0 everywhere.
                var spinner = new Wpf.Ui.Controls.NumberBox
                {
                    Minimum = 0,
                    Maximum = 30,
                    PlaceholderText = "—",
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                    MinHeight = 32,
                    FontSize = 14,
                };
                // Any change to a spinner recomputes the total at once.
                spinner.ValueChanged += (_, _) => UpdateTotal();

                _spinners[i] = spinner;
                stack.Children.Add(spinner);

                card.Child = stack;
                GroupsCardsHost.Children.Add(card);
            }
        }

        private void LoadGroups()
        {
            var counts = SchoolDataService.LoadGroupCounts();
            for (int i = 0; i < SchoolConstants.LevelCount; i++)
            {
                // A stored count of 0 shows as an empty spinner; counts must have at least
                // LevelCount entries.
                _spinners[i].Value = counts[i] == 0 ? (double?)null : counts[i];
            }

            // Called explicitly so the total matches the loaded counts even when no spinner value
            // changed.
            UpdateTotal();
        }

        private void UpdateTotal()
        {
            int sum = 0;
            for (int i = 0; i < SchoolConstants.LevelCount; i++)
                sum += (int)(_spinners[i].Value ?? 0);

            TotalText.Text = "المجموع: " + sum + " فوج";
        }

        private void SaveGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            int[] counts = new int[SchoolConstants.LevelCount];
            for (int i = 0; i < SchoolConstants.LevelCount; i++)
                counts[i] = (int)(_spinners[i].Value ?? 0);

            SchoolDataService.SaveGroupCounts(counts);
            // Refreshes the total from the same spinner values that were just saved.
            UpdateTotal();

            ZensalixDialog.Show("تم حفظ عدد الأفواج.", "حصة", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static System.Windows.Media.Color Darken(System.Windows.Media.Color color, double amount)
        {
            // Clamps amount to the range 0 to 1 and scales each channel, truncating; 0.25 on blue
            // (37,99,235) gives (27,74,176).
            amount = Math.Max(0.0, Math.Min(1.0, amount));
            return System.Windows.Media.Color.FromRgb(
                (byte)(color.R * (1 - amount)),
                (byte)(color.G * (1 - amount)),
                (byte)(color.B * (1 - amount)));
        }

        private static SolidColorBrush SoftBrush(System.Windows.Media.Color color, double alpha)
        {
            // The alpha is truncated and clamped to 0 through 255 while RGB stays unchanged; e.g.
            // 0.10 gives 25 and 0.45 gives 114.
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))),
                color.R, color.G, color.B));
        }
    }
}
