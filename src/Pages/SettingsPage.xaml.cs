/*
 * Runs a tabbed settings page with six panels: activation, login password, website account,
 * updates, suggestions and backup. SelectTab shows one panel at a time and loads the update,
 * backup and suggestions panels each time they are opened. Network, update and backup calls run on
 * Task.Run while the UI thread writes their results into status chips, each a Border and TextBlock
 * pair recoloured through SetChip with the soft brush sets. Every async handler shares the single
 * _busy flag, so only one such operation runs at a time across all tabs; each one sets the flag
 * before awaiting and clears it in finally. OnNavigatedTo fills the activation and website fields
 * and always opens the activation tab.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages;

public partial class SettingsPage : PageBase
{
    /// <summary>
    /// Background, border and foreground triples passed together to SetChip: green marks success,
    /// rose failure, orange work in progress, teal confirmations, and slate or amber neutral or
    /// pending states. They are static, so every instance of the page shares them.
    /// </summary>
    private static readonly Brush SoftTealBg = new SolidColorBrush(Color.FromRgb(240, 253, 250));
    private static readonly Brush SoftTealBorder = new SolidColorBrush(Color.FromRgb(153, 246, 228));
    private static readonly Brush SoftTealFg = new SolidColorBrush(Color.FromRgb(15, 118, 110));
    private static readonly Brush SoftSlateBg = new SolidColorBrush(Color.FromRgb(248, 250, 252));
    private static readonly Brush SoftSlateBorder = new SolidColorBrush(Color.FromRgb(203, 213, 225));
    private static readonly Brush SoftSlateFg = new SolidColorBrush(Color.FromRgb(51, 65, 85));
    /// <summary>
    /// The amber set aliases the slate brushes, so every chip styled amber (pending, not
    /// configured, busy) renders in slate colours, and changing the slate brushes recolours those
    /// states as well.
    /// </summary>
    private static readonly Brush SoftAmberBg = SoftSlateBg;
    private static readonly Brush SoftAmberBorder = SoftSlateBorder;
    private static readonly Brush SoftAmberFg = SoftSlateFg;
    private static readonly Brush SoftRoseBg = new SolidColorBrush(Color.FromRgb(254, 242, 242));
    private static readonly Brush SoftRoseBorder = new SolidColorBrush(Color.FromRgb(254, 202, 202));
    private static readonly Brush SoftRoseFg = new SolidColorBrush(Color.FromRgb(185, 28, 28));
    private static readonly Brush SoftGreenBg = new SolidColorBrush(Color.FromRgb(236, 253, 245));
    private static readonly Brush SoftGreenBorder = new SolidColorBrush(Color.FromRgb(167, 243, 208));
    private static readonly Brush SoftGreenFg = new SolidColorBrush(Color.FromRgb(6, 95, 70));
    private static readonly Brush SoftOrangeBg = new SolidColorBrush(Color.FromRgb(255, 247, 237));
    private static readonly Brush SoftOrangeBorder = new SolidColorBrush(Color.FromRgb(254, 215, 170));
    private static readonly Brush SoftOrangeFg = new SolidColorBrush(Color.FromRgb(154, 52, 18));

    public override string PageTitle => "الإعدادات";
    public override string PageSubtitle => "التفعيل، كلمة المرور، موقع حصة، التحديث، الاقتراحات والأرشفة";

    /// <summary>
    /// Holds the key of the visible panel; the keys match the string Tags on the tab buttons and
    /// the literals compared in SelectTab.
    /// </summary>
    private string _activeTab = "activation";
    /// <summary>
    /// Set only by ApplyUpdateCheckResult when a newer version with a download link is reported,
    /// and cleared at the start of every check; DownloadUpdate_Click refuses to start while it is
    /// blank.
    /// </summary>
    private string _updateDownloadUrl = string.Empty;
    private string _updateLatestVersion = string.Empty;
    /// <summary>
    /// One flag shared by the website, suggestions, update and backup handlers: any handler that
    /// finds it true returns without acting, and the handler that set it resets it in a finally
    /// block, directly or through SetWebsiteBusy or SetBackupBusy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true only after a successful VerifyConnection in SuggestionLogin_Click;
    /// LoadSuggestionsTab sets it back to false every time the tab opens, so the user logs in again
    /// on each visit.
    /// </summary>
    private bool _suggestionsLoggedIn;
    /// <summary>
    /// Remembers whether the backup list is shown, so ShowBackupList_Click can toggle it.
    /// </summary>
    private bool _backupListVisible;

    public SettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Refreshes the password hint, the website fields and the activation state, then selects the
    /// activation tab. The page therefore always opens on activation, whichever tab was open
    /// before.
    /// </summary>
    public override void OnNavigatedTo()
    {
        RefreshDefaultHint();
        LoadWebsiteSettings();
        LoadActivationInfo();
        SelectTab("activation");
    }

    /// <summary>
    /// The button's Tag carries the tab key; a sender without a non-blank string Tag is ignored.
    /// </summary>
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string key && !string.IsNullOrWhiteSpace(key))
            SelectTab(key);
    }

    /// <summary>
    /// A null key falls back to "activation". An unknown key hides every panel and styles every tab
    /// button as inactive, because nothing matches it.
    /// </summary>
    private void SelectTab(string key)
    {
        _activeTab = key ?? "activation";

        TabPanelActivation.Visibility = _activeTab == "activation" ? Visibility.Visible : Visibility.Collapsed;
        TabPanelPassword.Visibility = _activeTab == "password" ? Visibility.Visible : Visibility.Collapsed;
        TabPanelWebsite.Visibility = _activeTab == "website" ? Visibility.Visible : Visibility.Collapsed;
        TabPanelUpdate.Visibility = _activeTab == "update" ? Visibility.Visible : Visibility.Collapsed;
        TabPanelSuggestions.Visibility = _activeTab == "suggestions" ? Visibility.Visible : Visibility.Collapsed;
        TabPanelBackup.Visibility = _activeTab == "backup" ? Visibility.Visible : Visibility.Collapsed;

        StyleTabButton(TabBtnActivation, active: _activeTab == "activation", accentHex: "#115E59");
        StyleTabButton(TabBtnPassword, active: _activeTab == "password", accentHex: "#3730A3");
        StyleTabButton(TabBtnWebsite, active: _activeTab == "website", accentHex: "#047857");
        StyleTabButton(TabBtnUpdate, active: _activeTab == "update", accentHex: "#15803D");
        StyleTabButton(TabBtnSuggestions, active: _activeTab == "suggestions", accentHex: "#C2410C");
        StyleTabButton(TabBtnBackup, active: _activeTab == "backup", accentHex: "#7C3AED");

        // The null check covers a call made before the XAML fields exist. Opening the update tab
        // starts a silent check that shows no dialog on error, unless _busy is set; the returned
        // task is discarded, and CheckForUpdateAsync catches its own exceptions.
        if (_activeTab == "update" && AppVersionText != null)
        {
            AppVersionText.Text = "الإصدار الحالي: " + AppVersionService.GetDisplayVersion()
                + " — " + SchoolCycleService.Current.LabelPlural;
            if (!_busy)
            {
                _ = CheckForUpdateAsync(showDialogOnError: false);
            }
        }

        // The backup and suggestions panels reload from stored settings on every selection, which
        // discards unsaved edits in those panels.
        if (_activeTab == "backup")
        {
            LoadBackupTab();
        }

        if (_activeTab == "suggestions")
        {
            LoadSuggestionsTab();
        }
    }

    /// <summary>
    /// The active style uses the accent at alpha 34 of 255 (about 13% opacity) as background, the
    /// accent for text, and a 4-pixel border on the right edge only. For example "#115E59" gives a
    /// background of ARGB(34, 0x11, 0x5E, 0x59). Inactive buttons get a transparent background,
    /// slate-grey text and no border. New brushes are created on every call.
    /// </summary>
    private static void StyleTabButton(Button? btn, bool active, string accentHex)
    {
        if (btn == null) return;

        var accent = (Color)ColorConverter.ConvertFromString(accentHex);
        var accentBrush = new SolidColorBrush(accent);

        if (active)
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B));
            btn.Foreground = accentBrush;
            btn.BorderBrush = accentBrush;
            btn.BorderThickness = new Thickness(0, 0, 4, 0);
            btn.FontWeight = FontWeights.Bold;
        }
        else
        {
            btn.Background = Brushes.Transparent;
            btn.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            btn.BorderBrush = Brushes.Transparent;
            btn.BorderThickness = new Thickness(0);
            btn.FontWeight = FontWeights.SemiBold;
        }
    }

    /// <summary>
    /// Fills the machine id, stored code and edition from ActivationService, filling the edition
    /// combo first so the stored edition can be selected. IsActivated alone chooses between the
    /// green activated badge and chip and the grey not-activated set.
    /// </summary>
    private void LoadActivationInfo()
    {
        MachineIdBox.Text = MachineIdService.GetMachineId();
        ActivationCodeBox.Text = ActivationService.GetStoredCode();
        EnsureEditionComboItems();
        SelectEditionInCombo(ActivationService.GetStoredEdition());

        var activated = ActivationService.IsActivated();
        var editionLabel = ActivationService.EditionLabel(ActivationService.GetStoredEdition());
        ActivationStatusText.Text = activated
            ? $"البرنامج مفعّل على هذا الحاسوب — {editionLabel}."
            : "البرنامج غير مفعّل — اختر النسخة وأدخل رمز التفعيل من موقع حصة.";

        if (activated)
        {
            ActivationBadgeText.Text = "مفعّل · " + editionLabel;
            ActivationBadge.Background = new SolidColorBrush(Color.FromRgb(5, 150, 105));
            ActivationBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
            ActivationBadgeText.Foreground = Brushes.White;
            ActivationDot.Fill = new SolidColorBrush(Color.FromRgb(236, 253, 245));
            SetChip(ActivationStatusChip, ActivationStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
        }
        else
        {
            ActivationBadgeText.Text = "غير مفعّل";
            ActivationBadge.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            ActivationBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            ActivationBadgeText.Foreground = Brushes.White;
            ActivationDot.Fill = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            SetChip(ActivationStatusChip, ActivationStatusText, SoftSlateBg, SoftSlateBorder, SoftSlateFg);
        }
    }

    /// <summary>
    /// Fills the combo only once; later calls see Items.Count &gt; 0 and return. Item1 of each
    /// option becomes the Tag key and Item2 the visible label.
    /// </summary>
    private void EnsureEditionComboItems()
    {
        if (EditionCombo == null || EditionCombo.Items.Count > 0) return;
        foreach (var option in ActivationService.EditionOptions)
        {
            EditionCombo.Items.Add(new ComboBoxItem { Content = option.Item2, Tag = option.Item1 });
        }
    }

    /// <summary>
    /// Normalises the edition, then compares it case-insensitively with each item's Tag. If nothing
    /// matches, the first item is selected, so a filled combo never stays without a selection.
    /// </summary>
    private void SelectEditionInCombo(string? edition)
    {
        if (EditionCombo == null) return;
        edition = ActivationService.NormalizeEdition(edition);
        for (var i = 0; i < EditionCombo.Items.Count; i++)
        {
            if (EditionCombo.Items[i] is ComboBoxItem item &&
                string.Equals(Convert.ToString(item.Tag), edition, StringComparison.OrdinalIgnoreCase))
            {
                EditionCombo.SelectedIndex = i;
                return;
            }
        }
        if (EditionCombo.Items.Count > 0) EditionCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// With no selection or no combo, the literal "alpha" is returned without passing through
    /// NormalizeEdition; otherwise the Tag is normalised.
    /// </summary>
    private string SelectedEditionKey()
    {
        if (EditionCombo?.SelectedItem is ComboBoxItem item)
            return ActivationService.NormalizeEdition(Convert.ToString(item.Tag));
        return "alpha";
    }

    /// <summary>
    /// Does nothing if either element is missing. It sets the chip's background and border and only
    /// the text's foreground colour.
    /// </summary>
    private static void SetChip(Border? chip, TextBlock? text, Brush bg, Brush border, Brush fg)
    {
        if (chip == null || text == null) return;
        chip.Background = bg;
        chip.BorderBrush = border;
        text.Foreground = fg;
    }

    private void OpenTelvoroWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed so the URL opens in the default browser instead of being
            // started as an executable; any failure shows a warning dialog.
            Process.Start(new ProcessStartInfo("https://www.timetable-portal.example") { UseShellExecute = true });
        }
        catch
        {
            ZensalixDialog.Show("تعذّر فتح موقع حصة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard; the catch
            // reports that in the rose chip instead of crashing.
            Clipboard.SetText(MachineIdBox.Text ?? string.Empty);
            ActivationStatusText.Text = "تم نسخ رقم الحاسوب.";
            SetChip(ActivationStatusChip, ActivationStatusText, SoftTealBg, SoftTealBorder, SoftTealFg);
        }
        catch (Exception ex)
        {
            ActivationStatusText.Text = "تعذّر النسخ: " + ex.Message;
            SetChip(ActivationStatusChip, ActivationStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
        }
    }

    /// <summary>
    /// Returns silently while _busy is set, and warns on a blank code. TryActivate's message is
    /// shown on both failure and success. On success the code box is reloaded from storage, which
    /// may differ from the typed text, and LoadActivationInfo refreshes the badge and chip.
    /// </summary>
    private void SaveActivation_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var code = ActivationCodeBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            ZensalixDialog.Show("أدخل رمز التفعيل.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var edition = SelectedEditionKey();
        if (!ActivationService.TryActivate(code, edition, out var message))
        {
            ActivationStatusText.Text = message;
            SetChip(ActivationStatusChip, ActivationStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            ZensalixDialog.Show(message,
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ActivationCodeBox.Text = ActivationService.GetStoredCode();
        LoadActivationInfo();
        ZensalixDialog.Show(message,
            "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Always clears the password box, so the stored password is never displayed. IsConfigured
    /// chooses between the teal "saved" state and the amber prompt.
    /// </summary>
    private void LoadWebsiteSettings()
    {
        var settings = TelvoroWebsiteService.LoadSettings();
        EmailBox.Text = settings.Email;
        WebsitePasswordBox.Password = "";

        if (settings.IsConfigured())
        {
            WebsiteStatusText.Text = "الإعدادات محفوظة — يمكنك اختبار الاتصال أو المزامنة.";
            SetChip(WebsiteStatusChip, WebsiteStatusText, SoftTealBg, SoftTealBorder, SoftTealFg);
            WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(20, 184, 166));
        }
        else
        {
            WebsiteStatusText.Text = "أدخل البريد وكلمة السر لحسابك في موقع حصة.";
            SetChip(WebsiteStatusChip, WebsiteStatusText, SoftAmberBg, SoftAmberBorder, SoftAmberFg);
            WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }
    }

    /// <summary>
    /// An empty password box means "keep the stored password", so the user can change only the
    /// email without retyping it. The API base URL is fixed here rather than taken from stored
    /// settings, and the email is trimmed.
    /// </summary>
    private TelvoroWebsiteSettings ReadWebsiteSettings()
    {
        var existing = TelvoroWebsiteService.LoadSettings();
        var password = WebsitePasswordBox.Password ?? "";
        if (string.IsNullOrEmpty(password))
            password = existing.Password;

        return new TelvoroWebsiteSettings
        {
            ApiBaseUrl = "https://api.timetable-portal.example",
            Email = EmailBox.Text?.Trim() ?? "",
            Password = password
        };
    }

    /// <summary>
    /// Follows the same rules but reads the suggestion tab's boxes. Both tabs load and save the
    /// same stored settings record, so saving from either one replaces what the other saved.
    /// </summary>
    private TelvoroWebsiteSettings ReadSuggestionSettings()
    {
        var existing = TelvoroWebsiteService.LoadSettings();
        var password = SuggestionPasswordBox?.Password ?? "";
        if (string.IsNullOrEmpty(password))
            password = existing.Password;

        return new TelvoroWebsiteSettings
        {
            ApiBaseUrl = "https://api.timetable-portal.example",
            Email = SuggestionEmailBox?.Text?.Trim() ?? "",
            Password = password
        };
    }

    /// <summary>
    /// Returns early if the controls do not exist. The tab always starts logged out, even with
    /// saved credentials; whether credentials are saved only changes the prompt text, and both
    /// prompts use the amber chip.
    /// </summary>
    private void LoadSuggestionsTab()
    {
        if (SuggestionEmailBox == null) return;
        var settings = TelvoroWebsiteService.LoadSettings();
        SuggestionEmailBox.Text = settings.Email;
        if (SuggestionPasswordBox != null) SuggestionPasswordBox.Password = "";
        EnsureSuggestionCategoryItems();
        SetSuggestionsLoggedIn(false);

        if (settings.IsConfigured())
        {
            SuggestionStatusText.Text = "أدخل كلمة السر ثم اضغط «تسجيل الدخول» للتحقق من حساب موقع حصة.";
            SetChip(SuggestionStatusChip, SuggestionStatusText, SoftAmberBg, SoftAmberBorder, SoftAmberFg);
        }
        else
        {
            SuggestionStatusText.Text = "أدخل البريد وكلمة السر لحساب موقع حصة ثم سجّل الدخول.";
            SetChip(SuggestionStatusChip, SuggestionStatusText, SoftAmberBg, SoftAmberBorder, SoftAmberFg);
        }
    }

    /// <summary>
    /// Adds three fixed categories only once. Their Tags (general, feature, modification) are what
    /// SendSuggestion passes to the service; the first is preselected.
    /// </summary>
    private void EnsureSuggestionCategoryItems()
    {
        if (SuggestionCategoryCombo == null || SuggestionCategoryCombo.Items.Count > 0) return;
        SuggestionCategoryCombo.Items.Add(new ComboBoxItem { Content = "اقتراح أو توصية عامة", Tag = "general" });
        SuggestionCategoryCombo.Items.Add(new ComboBoxItem { Content = "طلب إضافة ميزة", Tag = "feature" });
        SuggestionCategoryCombo.Items.Add(new ComboBoxItem { Content = "طلب تعديل في البرنامج", Tag = "modification" });
        SuggestionCategoryCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// A missing selection or a null Tag both yield "general".
    /// </summary>
    private string SelectedSuggestionCategory()
    {
        if (SuggestionCategoryCombo?.SelectedItem is ComboBoxItem item)
            return Convert.ToString(item.Tag) ?? "general";
        return "general";
    }

    /// <summary>
    /// Enables the category, message and send controls only while logged in; SendSuggestion_Click
    /// also checks the flag itself before sending.
    /// </summary>
    private void SetSuggestionsLoggedIn(bool loggedIn)
    {
        _suggestionsLoggedIn = loggedIn;
        if (SuggestionCategoryCombo != null) SuggestionCategoryCombo.IsEnabled = loggedIn;
        if (SuggestionMessageBox != null) SuggestionMessageBox.IsEnabled = loggedIn;
        if (SendSuggestionButton != null) SendSuggestionButton.IsEnabled = loggedIn;
    }

    /// <summary>
    /// The gates run in order: busy, activation (which may switch to the activation tab), then
    /// complete credentials. Credentials are saved only after verification succeeds. Verification
    /// runs off the UI thread, and finally clears _busy and re-enables the login button.
    /// </summary>
    private async void SuggestionLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!EnsureFeatureActivated("الاقتراحات")) return;

        var settings = ReadSuggestionSettings();
        if (!settings.IsConfigured())
        {
            ZensalixDialog.Show("أدخل البريد الإلكتروني وكلمة السر لحساب موقع حصة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _busy = true;
        if (SuggestionLoginButton != null) SuggestionLoginButton.IsEnabled = false;
        SuggestionStatusText.Text = "جاري التحقق من حساب موقع حصة...";
        SetChip(SuggestionStatusChip, SuggestionStatusText, SoftOrangeBg, SoftOrangeBorder, SoftOrangeFg);

        try
        {
            var result = await Task.Run(() => TelvoroWebsiteService.VerifyConnection(settings));
            if (result.Success)
            {
                TelvoroWebsiteService.SaveSettings(settings);
                SetSuggestionsLoggedIn(true);
                SuggestionStatusText.Text = "تم تسجيل الدخول — يمكنك الآن كتابة اقتراحك وإرساله.";
                SetChip(SuggestionStatusChip, SuggestionStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
            }
            else
            {
                SetSuggestionsLoggedIn(false);
                SuggestionStatusText.Text = result.Message;
                SetChip(SuggestionStatusChip, SuggestionStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
                ZensalixDialog.Show(result.Message,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _busy = false;
            if (SuggestionLoginButton != null) SuggestionLoginButton.IsEnabled = true;
        }
    }

    private async void SendSuggestion_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!EnsureFeatureActivated("الاقتراحات")) return;

        // Requires a successful login during the current visit to this tab.
        if (!_suggestionsLoggedIn)
        {
            ZensalixDialog.Show("يجب تسجيل الدخول بحساب موقع حصة أولاً.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The message is trimmed before the length check, so "  short  " counts as 5 characters
        // and is rejected.
        var message = SuggestionMessageBox?.Text?.Trim() ?? "";
        if (message.Length < 10)
        {
            ZensalixDialog.Show("اكتب تفاصيل أكثر عن اقتراحك (10 أحرف على الأقل).",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Credentials are read again at send time; if they are no longer complete, the login state
        // is dropped and the user must log in again.
        var settings = ReadSuggestionSettings();
        if (!settings.IsConfigured())
        {
            ZensalixDialog.Show("أكمل بيانات تسجيل الدخول.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetSuggestionsLoggedIn(false);
            return;
        }

        _busy = true;
        if (SendSuggestionButton != null) SendSuggestionButton.IsEnabled = false;
        SuggestionStatusText.Text = "جاري إرسال الاقتراح إلى موقع حصة...";
        SetChip(SuggestionStatusChip, SuggestionStatusText, SoftOrangeBg, SoftOrangeBorder, SoftOrangeFg);

        try
        {
            // The category and message are read on the UI thread before Task.Run, so the worker
            // never touches the controls.
            var category = SelectedSuggestionCategory();
            var result = await Task.Run(() =>
                TelvoroWebsiteService.SendSuggestion(settings, category, message));
            if (result.Success)
            {
                SuggestionMessageBox.Text = string.Empty;
                // The server's message is preferred; the built-in thank-you text is used only when
                // it is blank.
                SuggestionStatusText.Text = !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message
                    : "تم إرسال اقتراحك بنجاح. شكراً لمشاركتك!";
                SetChip(SuggestionStatusChip, SuggestionStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
                ZensalixDialog.Show(SuggestionStatusText.Text,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SuggestionStatusText.Text = result.Message;
                SetChip(SuggestionStatusChip, SuggestionStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
                ZensalixDialog.Show(result.Message,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _busy = false;
            // Re-enables the send button only if the login state still holds.
            if (SendSuggestionButton != null) SendSuggestionButton.IsEnabled = _suggestionsLoggedIn;
        }
    }

    /// <summary>
    /// Public entry point for opening the update tab; selecting that tab also starts the silent
    /// update check.
    /// </summary>
    public void ShowUpdateTab() => SelectTab("update");

    /// <summary>
    /// A manual check, which shows dialogs for errors and for a found update.
    /// </summary>
    private async void CheckUpdate_Click(object? sender, RoutedEventArgs? e)
    {
        await CheckForUpdateAsync(showDialogOnError: true);
    }

    /// <summary>
    /// Uses the link and version captured by the last successful check. The version is added in
    /// parentheses to the confirmation text only when known, so a blank version gives just the base
    /// sentence.
    /// </summary>
    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_updateDownloadUrl))
        {
            ZensalixDialog.Show("رابط التحديث غير متوفر.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var version = string.IsNullOrWhiteSpace(_updateLatestVersion)
            ? string.Empty
            : $" ({_updateLatestVersion})";
        var result = ZensalixDialog.Show(
            "سيتم تحميل التحديث" + version +
            " وتثبيته تلقائياً مكان ملف البرنامج الحالي.\n\n" +
            "سيُغلق حصة ثم يُعاد تشغيله بالنسخة الجديدة.\n\n" +
            "لن تضيع البيانات الموجودة (الجداول وقاعدة البيانات تبقى كما هي).\n\n" +
            "متابعة؟",
            "حصة — تحديث البرنامج",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        // Checked after the confirmation dialog; while set, the confirmed download simply does not
        // start.
        if (_busy) return;
        _busy = true;
        CheckUpdateButton.IsEnabled = false;
        DownloadUpdateButton.IsEnabled = false;

        // Each attempt downloads into a new GUID-named subfolder of the temp directory, so
        // repeated attempts never collide with earlier files.
        var tempDir = Path.Combine(Path.GetTempPath(), "telvoro_update", Guid.NewGuid().ToString("N"));
        var tempExe = Path.Combine(tempDir, "Telvoro.download.exe");
        string statusMessage = "جاري تحميل التحديث...";

        try
        {
            Directory.CreateDirectory(tempDir);
            UpdateStatusText.Text = statusMessage;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);

            // A Progress<string> created on the UI thread posts its callbacks back to that thread,
            // so the lambda may set the TextBlock directly; statusMessage keeps the last reported
            // text.
            var progress = new Progress<string>(msg =>
            {
                statusMessage = msg;
                UpdateStatusText.Text = msg;
            });

            // No cancellation is offered; the download runs until it completes or throws.
            await AppUpdateService.DownloadUpdateAsync(_updateDownloadUrl, tempExe, progress, default(CancellationToken));

            UpdateStatusText.Text = "جاري تثبيت التحديث وإعادة تشغيل البرنامج...";
            // A failed apply keeps the app running and shows the message in the rose chip; a
            // successful one is followed by Shutdown, so the installed file can replace the
            // running program.
            var apply = AppUpdateService.ApplyUpdateAndRestart(tempExe);
            if (!apply.Success)
            {
                ZensalixDialog.Show(apply.Message,
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                UpdateStatusText.Text = apply.Message;
                SetChip(UpdateStatusChip, UpdateStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
                return;
            }

            // finally still runs after Shutdown is requested and re-enables the buttons and clears
            // _busy.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ZensalixDialog.Show(
                "تعذّر تطبيق التحديث:\n" + ex.Message,
                "حصة",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            UpdateStatusText.Text = ex.Message;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
        }
        finally
        {
            _busy = false;
            CheckUpdateButton.IsEnabled = true;
            DownloadUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns when busy or before the controls exist. Before checking, it clears any previous
    /// download target and hides the download button, so an old link cannot be used. The check runs
    /// on a background thread; an exception shows in the rose chip, and a dialog appears only when
    /// showDialogOnError is true.
    /// </summary>
    private async Task CheckForUpdateAsync(bool showDialogOnError)
    {
        if (_busy || CheckUpdateButton == null) return;

        _busy = true;
        CheckUpdateButton.IsEnabled = false;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        _updateDownloadUrl = string.Empty;
        _updateLatestVersion = string.Empty;
        UpdateStatusText.Text = "جاري التحقق من التحديثات على موقع حصة...";
        SetChip(UpdateStatusChip, UpdateStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);

        try
        {
            var result = await Task.Run(() => TelvoroWebsiteService.CheckForUpdate());
            ApplyUpdateCheckResult(result, showDialogOnError);
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = ex.Message;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            if (showDialogOnError)
            {
                ZensalixDialog.Show("خطأ: " + ex.Message,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            _busy = false;
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null result gives a generic failure with no dialog. A failed result shows its message,
    /// plus a dialog when showDialog is true. Otherwise the result counts as newer or up to date,
    /// and only a newer result with a download link arms the download button.
    /// </summary>
    private void ApplyUpdateCheckResult(TelvoroUpdateCheckResult result, bool showDialog)
    {
        if (result == null)
        {
            UpdateStatusText.Text = "تعذّر التحقق من التحديث.";
            SetChip(UpdateStatusChip, UpdateStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            return;
        }

        if (!result.Success)
        {
            UpdateStatusText.Text = result.Message;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            if (showDialog)
            {
                ZensalixDialog.Show(result.Message,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // Either signal is enough: the server's flag, or CompareVersions(latest, current) > 0. So
        // a server reporting no update while its latest version compares higher still shows as an
        // update.
        var newer = result.UpdateAvailable
                    || (!string.IsNullOrWhiteSpace(result.LatestVersion)
                        && AppVersionService.CompareVersions(result.LatestVersion, result.CurrentVersion) > 0);

        if (newer)
        {
            var text = $"يتوفر تحديث جديد: {result.LatestVersion} (الحالي: {result.CurrentVersion}).";
            if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
                text += Environment.NewLine + result.ReleaseNotes.Trim();

            // Without a download URL, the update is announced but the button stays hidden and the
            // text says the link is missing.
            if (!string.IsNullOrWhiteSpace(result.DownloadUrl))
            {
                _updateDownloadUrl = result.DownloadUrl.Trim();
                _updateLatestVersion = result.LatestVersion ?? string.Empty;
                DownloadUpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                text += Environment.NewLine + "رابط تحميل exe غير متوفر على الموقع — راجع لوحة المتحكم.";
            }

            UpdateStatusText.Text = text;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftAmberBg, SoftAmberBorder, SoftAmberFg);

            if (showDialog)
            {
                ZensalixDialog.Show(text,
                    "حصة — تحديث متوفر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        else
        {
            // The server's message replaces the default up-to-date sentence; the site's version is
            // appended whenever it is known.
            var current = string.IsNullOrWhiteSpace(result.Message)
                ? "أنت تستخدم أحدث نسخة (" + result.CurrentVersion + ")."
                : result.Message;
            if (!string.IsNullOrWhiteSpace(result.LatestVersion))
                current += " · نسخة الموقع: " + result.LatestVersion;

            UpdateStatusText.Text = current;
            SetChip(UpdateStatusChip, UpdateStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
        }
    }

    /// <summary>
    /// Shows the hint only when the stored login password exactly equals the built-in default
    /// (ordinal comparison); SavePassword_Click calls this again after a change.
    /// </summary>
    private void RefreshDefaultHint()
    {
        var stored = AppSettingsService.GetLoginPassword();
        var isFactoryDefault = string.Equals(stored, "1234", StringComparison.Ordinal);
        HintText.Visibility = isFactoryDefault ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rejects only an empty password after the stored-password fallback, that is, when both the
    /// box and the stored password are empty. It saves even with a blank email and then tells the
    /// user to finish; the dot turns teal either way.
    /// </summary>
    private void SaveWebsite_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadWebsiteSettings();
        if (string.IsNullOrWhiteSpace(settings.Password))
        {
            ZensalixDialog.Show("أدخل كلمة السر لحساب الموقع.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        TelvoroWebsiteService.SaveSettings(settings);
        WebsitePasswordBox.Password = "";
        WebsiteStatusText.Text = settings.IsConfigured()
            ? "تم الحفظ — الإعدادات جاهزة للمزامنة."
            : "تم الحفظ — أكمل البريد وكلمة السر.";
        SetChip(WebsiteStatusChip, WebsiteStatusText, SoftTealBg, SoftTealBorder, SoftTealFg);
        WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(20, 184, 166));

        ZensalixDialog.Show("تم حفظ إعدادات الربط بالموقع.",
            "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Saves the credentials before testing them, so they persist even if the test fails.
    /// SetWebsiteBusy locks the inputs and sets _busy. finally passes the current status text, so
    /// the result message stays visible.
    /// </summary>
    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var settings = ReadWebsiteSettings();
        if (!settings.IsConfigured())
        {
            ZensalixDialog.Show("أدخل البريد وكلمة السر لحساب الموقع.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        TelvoroWebsiteService.SaveSettings(settings);
        SetWebsiteBusy(true, "جاري اختبار الاتصال...");

        try
        {
            var result = await Task.Run(() => TelvoroWebsiteService.VerifyConnection(settings));
            WebsiteStatusText.Text = result.Message;
            if (result.Success)
            {
                SetChip(WebsiteStatusChip, WebsiteStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
                WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                SetChip(WebsiteStatusChip, WebsiteStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
                WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            }

            ZensalixDialog.Show(result.Message,
                "حصة", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            WebsiteStatusText.Text = ex.Message;
            SetChip(WebsiteStatusChip, WebsiteStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            ZensalixDialog.Show("خطأ: " + ex.Message,
                "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetWebsiteBusy(false, WebsiteStatusText.Text);
        }
    }

    /// <summary>
    /// Requires plus features, then complete credentials, then the user's confirmation, and saves
    /// the credentials before syncing.
    /// </summary>
    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        if (!ActivationService.HasPlusFeatures())
        {
            ZensalixDialog.Show(
                "مزامنة الموقع متوفرة في النسخة ألفا + بلوس أو بيتا + بلوس فقط." + Environment.NewLine +
                "فعّل إحدى هاتين النسختين من الإعدادات.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = ReadWebsiteSettings();
        if (!settings.IsConfigured())
        {
            ZensalixDialog.Show("أدخل البريد وكلمة السر لحساب الموقع.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = ZensalixDialog.Show(
            "سيتم إرسال جميع بيانات المؤسسة (أساتذة، أفواج، قاعات، مقرر، جداول...) إلى الموقع.\n" +
            "PDF للأساتذة يُنشأ ويُرسل من الموقع فقط.\n\n" +
            "المتابعة؟",
            "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        TelvoroWebsiteService.SaveSettings(settings);
        SetWebsiteBusy(true, "جاري المزامنة...");

        try
        {
            var progress = new Progress<string>(msg => WebsiteStatusText.Text = msg);
            // SyncAll takes a callback; the page forwards each message through the
            // IProgress<string> interface of the UI-thread Progress, so messages reported from the
            // worker thread are posted back to the UI thread.
            var result = await Task.Run(() => TelvoroWebsiteService.SyncAll(settings, msg => ((IProgress<string>)progress).Report(msg)));

            var summary = result.Message;
            // The teacher and timetable-cell counts are appended only on success.
            if (result.Success)
            {
                summary += Environment.NewLine +
                           $"أساتذة: {result.TeachersCount} · خلايا الجدول: {result.TimetableCellsCount}";
            }

            WebsiteStatusText.Text = summary;
            if (result.Success)
            {
                SetChip(WebsiteStatusChip, WebsiteStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
                WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                SetChip(WebsiteStatusChip, WebsiteStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
                WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            }

            ZensalixDialog.Show(summary,
                "حصة", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            WebsiteStatusText.Text = ex.Message;
            SetChip(WebsiteStatusChip, WebsiteStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            ZensalixDialog.Show("فشلت المزامنة: " + ex.Message,
                "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetWebsiteBusy(false, WebsiteStatusText.Text);
        }
    }

    /// <summary>
    /// Also sets the shared _busy flag, so a running website operation blocks the other tabs'
    /// operations as well, and it locks the activation save button. Only busy = true recolours the
    /// chip, to amber; when unlocking, the caller's colours are kept and only the text is
    /// rewritten.
    /// </summary>
    private void SetWebsiteBusy(bool busy, string status)
    {
        _busy = busy;
        SaveWebsiteButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = !busy;
        SyncButton.IsEnabled = !busy;
        if (SaveActivationButton != null) SaveActivationButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        WebsitePasswordBox.IsEnabled = !busy;
        WebsiteStatusText.Text = status;
        if (busy)
        {
            SetChip(WebsiteStatusChip, WebsiteStatusText, SoftAmberBg, SoftAmberBorder, SoftAmberFg);
            WebsiteStatusDot.Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }
    }

    /// <summary>
    /// Delegates to ActivationService.EnsureActivated, passing a callback that switches this page
    /// to the activation tab and returns true.
    /// </summary>
    private bool EnsureFeatureActivated(string feature)
    {
        return ActivationService.EnsureActivated(feature, () => { SelectTab("activation"); return true; });
    }

    /// <summary>
    /// Checks run in order: activation, an exact match of the current password with the stored one,
    /// the new password's length, then confirmation. On success all three boxes are cleared and the
    /// default hint is re-evaluated.
    /// </summary>
    private void SavePassword_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureActivated("تغيير كلمة المرور"))
            return;

        var current = CurrentPasswordBox.Password ?? "";
        var next = NewPasswordBox.Password ?? "";
        var confirm = ConfirmPasswordBox.Password ?? "";

        if (current != AppSettingsService.GetLoginPassword())
        {
            ZensalixDialog.Show("كلمة المرور الحالية غير صحيحة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // "abc" (3 characters) fails the length check, and four spaces fail IsNullOrWhiteSpace
        // even though their length is 4.
        if (string.IsNullOrWhiteSpace(next) || next.Length < 4)
        {
            ZensalixDialog.Show("كلمة المرور الجديدة يجب أن تكون 4 أحرف على الأقل.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (next != confirm)
        {
            ZensalixDialog.Show("تأكيد كلمة المرور غير متطابق.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        AppSettingsService.SetLoginPassword(next);
        CurrentPasswordBox.Password = "";
        NewPasswordBox.Password = "";
        ConfirmPasswordBox.Password = "";
        RefreshDefaultHint();

        ZensalixDialog.Show("تم تغيير كلمة المرور بنجاح.",
            "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Reloads from stored settings, clears the delete-password box, and hides the list. The status
    /// combines the last-backup summary with the backup locations. The violet chip creates new
    /// brushes on each call.
    /// </summary>
    private void LoadBackupTab()
    {
        var settings = DatabaseBackupService.LoadSettings();

        BackupAutoCheck.IsChecked = settings.AutoEnabled;
        SelectBackupSchedule(settings.Schedule);
        if (DeleteArchivePasswordBox != null)
        {
            DeleteArchivePasswordBox.Password = string.Empty;
        }
        SetBackupListVisible(false);

        BackupStatusText.Text = DatabaseBackupService.FormatLastBackupSummary()
                                + Environment.NewLine + Environment.NewLine
                                + "يُحفظ في مجلد telvoro_save على كل قرص:"
                                + Environment.NewLine + DatabaseBackupService.FormatBackupLocationsSummary();
        SetChip(BackupStatusChip, BackupStatusText,
            new SolidColorBrush(Color.FromRgb(245, 243, 255)),
            new SolidColorBrush(Color.FromRgb(221, 214, 254)),
            new SolidColorBrush(Color.FromRgb(91, 33, 182)));
    }

    /// <summary>
    /// Updates the panel and the button caption together. Only when showing does it look up the
    /// folder with GetBackupListDirectory(false) and reload the list; hiding leaves the list's
    /// contents as they were.
    /// </summary>
    private void SetBackupListVisible(bool visible)
    {
        _backupListVisible = visible;
        if (BackupListPanel != null)
        {
            BackupListPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        if (ShowBackupListButton != null)
        {
            ShowBackupListButton.Content = visible ? "إخفاء النسخ المحفوظة" : "إظهار النسخ المحفوظة";
        }
        if (visible)
        {
            var folder = DatabaseBackupService.GetBackupListDirectory(false);
            if (BackupListTitleText != null)
            {
                BackupListTitleText.Text = string.IsNullOrWhiteSpace(folder)
                    ? "النسخ المحفوظة — لا يوجد مجلد telvoro_save بعد"
                    : "النسخ المحفوظة — " + folder;
            }
            RefreshBackupList();
        }
    }

    private void ShowBackupList_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureActivated("الأرشفة"))
            return;

        SetBackupListVisible(!_backupListVisible);
    }

    /// <summary>
    /// Anything other than "weekly" (case-insensitive) is treated as "daily". If no item carries
    /// the matching Tag, the current selection is left unchanged.
    /// </summary>
    private void SelectBackupSchedule(string schedule)
    {
        if (BackupScheduleCombo == null) return;
        schedule = string.Equals(schedule, "weekly", StringComparison.OrdinalIgnoreCase)
            ? "weekly"
            : "daily";

        for (var i = 0; i < BackupScheduleCombo.Items.Count; i++)
        {
            if (BackupScheduleCombo.Items[i] is ComboBoxItem item
                && string.Equals(Convert.ToString(item.Tag), schedule, StringComparison.OrdinalIgnoreCase))
            {
                BackupScheduleCombo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Reading applies the same normalisation, and defaults to "daily" when nothing is selected.
    /// </summary>
    private string SelectedBackupSchedule()
    {
        if (BackupScheduleCombo?.SelectedItem is ComboBoxItem item)
        {
            var tag = Convert.ToString(item.Tag);
            return string.Equals(tag, "weekly", StringComparison.OrdinalIgnoreCase)
                ? "weekly"
                : "daily";
        }

        return "daily";
    }

    /// <summary>
    /// A missing checkbox, or one that is unchecked or indeterminate, counts as automatic backup
    /// off.
    /// </summary>
    private DatabaseBackupSettings ReadBackupSettingsFromUi()
    {
        return new DatabaseBackupSettings
        {
            AutoEnabled = BackupAutoCheck?.IsChecked == true,
            Schedule = SelectedBackupSchedule()
        };
    }

    private void RefreshBackupList()
    {
        if (BackupListView == null) return;
        BackupListView.ItemsSource = DatabaseBackupService.ListBackups();
    }

    /// <summary>
    /// Saves, then reloads the tab so it shows the persisted values; the reload also hides the
    /// backup list.
    /// </summary>
    private void SaveBackupSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureActivated("الأرشفة والحفظ الآلي"))
            return;

        DatabaseBackupService.SaveSettings(ReadBackupSettingsFromUi());
        LoadBackupTab();

        ZensalixDialog.Show("تم حفظ إعدادات النسخ الاحتياطي.",
            "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Saves the current schedule settings first. CreateBackup("manual") runs on a worker thread,
    /// and the list refreshes only after a successful backup.
    /// </summary>
    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        if (!EnsureFeatureActivated("الأرشفة"))
            return;

        DatabaseBackupService.SaveSettings(ReadBackupSettingsFromUi());
        SetBackupBusy(true, "جاري إنشاء نسخة احتياطية...");

        try
        {
            var result = await Task.Run(() => DatabaseBackupService.CreateBackup("manual"));

            BackupStatusText.Text = result.Message;
            if (result.Success)
            {
                SetChip(BackupStatusChip, BackupStatusText, SoftGreenBg, SoftGreenBorder, SoftGreenFg);
                RefreshBackupList();
            }
            else
            {
                SetChip(BackupStatusChip, BackupStatusText, SoftRoseBg, SoftRoseBorder, SoftRoseFg);
            }

            ZensalixDialog.Show(result.Message,
                "حصة", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            SetBackupBusy(false, BackupStatusText.Text);
        }
    }

    /// <summary>
    /// Needs a DatabaseBackupEntry selected in the list, which can only happen after the list has
    /// been shown.
    /// </summary>
    private async void RestoreSelectedBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        if (!EnsureFeatureActivated("الأرشفة"))
            return;

        if (BackupListView?.SelectedItem is not DatabaseBackupEntry selected)
        {
            ZensalixDialog.Show("اختر نسخة احتياطية من القائمة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RestoreBackupAsync(selected.FilePath);
    }

    /// <summary>
    /// The typed password must match the login password exactly (ordinal) before the confirmation
    /// is shown. The password box is cleared only after a successful delete, and the list is
    /// refreshed then too.
    /// </summary>
    private async void DeleteAllArchive_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        if (!EnsureFeatureActivated("الأرشفة"))
            return;

        var password = DeleteArchivePasswordBox?.Password ?? string.Empty;
        if (!string.Equals(password, AppSettingsService.GetLoginPassword(), StringComparison.Ordinal))
        {
            ZensalixDialog.Show("كلمة المرور غير صحيحة.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = ZensalixDialog.Show(
            "سيتم حذف جميع ملفات الأرشيف من مجلدات telvoro_save على كل الأقراص.\n\n" +
            "هذا الإجراء لا يمكن التراجع عنه. المتابعة؟",
            "حصة — حذف الأرشيف",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        SetBackupBusy(true, "جاري حذف الأرشيف...");
        try
        {
            var result = await Task.Run(() => DatabaseBackupService.DeleteAllArchives());
            BackupStatusText.Text = result.Message;
            SetChip(BackupStatusChip, BackupStatusText,
                result.Success ? SoftGreenBg : SoftRoseBg,
                result.Success ? SoftGreenBorder : SoftRoseBorder,
                result.Success ? SoftGreenFg : SoftRoseFg);

            if (result.Success)
            {
                if (DeleteArchivePasswordBox != null)
                    DeleteArchivePasswordBox.Password = string.Empty;
                RefreshBackupList();
            }

            ZensalixDialog.Show(result.Message,
                "حصة", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            SetBackupBusy(false, BackupStatusText.Text);
        }
    }

    /// <summary>
    /// Callers have already checked _busy and activation. The user confirms, the restore runs on a
    /// worker thread, and on success a restart is offered; if the user declines, the app keeps
    /// running.
    /// </summary>
    private async Task RestoreBackupAsync(string backupPath)
    {
        var confirm = ZensalixDialog.Show(
            "سيتم استبدال قاعدة البيانات الحالية بالنسخة المختارة.\n" +
            "يُحفظ نسخة من الملف الحالي باسم zensalix.db.pre-restore.bak\n\n" +
            "المتابعة؟",
            "حصة — استرجاع",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        SetBackupBusy(true, "جاري استرجاع النسخة...");
        try
        {
            var result = await Task.Run(() => DatabaseBackupService.RestoreBackup(backupPath));
            BackupStatusText.Text = result.Message;
            SetChip(BackupStatusChip, BackupStatusText,
                result.Success ? SoftGreenBg : SoftRoseBg,
                result.Success ? SoftGreenBorder : SoftRoseBorder,
                result.Success ? SoftGreenFg : SoftRoseFg);

            if (!result.Success)
            {
                ZensalixDialog.Show(result.Message,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var restart = ZensalixDialog.Show(
                result.Message + "\n\nإعادة التشغيل الآن؟",
                "حصة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (restart == MessageBoxResult.Yes)
            {
                RestartApplication();
            }
        }
        finally
        {
            SetBackupBusy(false, BackupStatusText.Text);
        }
    }

    /// <summary>
    /// Starts a new process from the current executable's path, then shuts down. A failure to start
    /// is swallowed, and the shutdown still happens.
    /// </summary>
    private static void RestartApplication()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(exe))
                Process.Start(exe);
        }
        catch
        {
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Counterpart of SetWebsiteBusy for the backup controls, with a null guard on each one. It
    /// sets the shared _busy flag and rewrites the status text but never changes the chip colours.
    /// </summary>
    private void SetBackupBusy(bool busy, string status)
    {
        _busy = busy;
        if (SaveBackupSettingsButton != null) SaveBackupSettingsButton.IsEnabled = !busy;
        if (BackupNowButton != null) BackupNowButton.IsEnabled = !busy;
        if (RestoreBackupButton != null) RestoreBackupButton.IsEnabled = !busy;
        if (DeleteAllArchiveButton != null) DeleteAllArchiveButton.IsEnabled = !busy;
        if (ShowBackupListButton != null) ShowBackupListButton.IsEnabled = !busy;
        if (BackupAutoCheck != null) BackupAutoCheck.IsEnabled = !busy;
        if (BackupScheduleCombo != null) BackupScheduleCombo.IsEnabled = !busy;
        if (DeleteArchivePasswordBox != null) DeleteArchivePasswordBox.IsEnabled = !busy;
        if (BackupStatusText != null) BackupStatusText.Text = status;
    }
}
