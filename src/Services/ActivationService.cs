/*
 * Decides whether this machine is activated and which edition's features it unlocks. A code counts
 * as valid when its letters and digits, upper-cased, equal the first 16 hex digits of a SHA-256
 * hash of the machine id plus the edition, or of one of two older layouts: no edition, or a
 * numeric user id. TryActivate tries the three layouts in that order, then writes the code, the
 * edition and any user id to the registry store. IsActivated rebuilds the expected code from those
 * stored values on every call. The first read moves a code kept in the database meta table into
 * the registry. The feature gates call IsActivated first and, on failure, show a dialog offering
 * the settings page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class ActivationService
    {
        public const string EditionAlpha = "alpha";
        public const string EditionAlphaPlus = "alpha_plus";
        public const string EditionBeta = "beta";
        public const string EditionBetaPlus = "beta_plus";

        /// <summary>
        /// NormalizeEdition accepts only the keys in this array; anything else becomes
        /// EditionAlpha.
        /// </summary>
        public static readonly string[] EditionKeys = { EditionAlpha, EditionAlphaPlus, EditionBeta, EditionBetaPlus };

        /// <summary>
        /// Maps each edition key to its display label. EditionLabel searches this list in order.
        /// </summary>
        public static IReadOnlyList<(string Key, string Label)> EditionOptions { get; } = new List<(string, string)>
        {
            (EditionAlpha, "النسخة ألفا"),
            (EditionAlphaPlus, "النسخة ألفا + بلوس"),
            (EditionBeta, "النسخة بيتا"),
            (EditionBetaPlus, "النسخة بيتا + بلوس"),
        };

        /// <summary>
        /// Database meta keys that held the code and user id before the registry store was used.
        /// They are read during migration and blanked after a successful save.
        /// </summary>
        private const string LegacyCodeMetaKey = "ActivationCode";
        private const string LegacyUserIdMetaKey = "ActivationLegacyUserId";

        public static string NormalizeEdition(string? edition)
        {
            // Null becomes empty before trimming and lower-casing, so " Beta_Plus " becomes
            // "beta_plus". An unknown or empty value falls back to alpha, so callers always
            // receive one of the four keys.
            var key = (edition ?? "").Trim().ToLowerInvariant();
            return EditionKeys.Contains(key) ? key : EditionAlpha;
        }

        public static string EditionLabel(string? edition)
        {
            var key = NormalizeEdition(edition);
            foreach (var option in EditionOptions)
            {
                if (option.Key == key)
                    return option.Label;
            }

            // Reached only for a key that has no entry in EditionOptions. In that case the key
            // itself is shown.
            return key;
        }

        public static bool IsActivated()
        {
            // The stored code is checked again on every call against the current machine id. A
            // stored code stops matching if GetMachineId returns a different value.
            var stored = NormalizeCode(GetStoredCodeRaw());
            if (stored.Length == 0)
                return false;

            var machineId = MachineIdService.GetMachineId();
            var editionKey = GetStoredEdition();

            // The edition layout uses the stored edition. The legacy layouts below ignore the
            // edition.
            if (MatchesEditionAlgorithm(machineId, editionKey, stored))
                return true;

            // رموز قديمة بدون نسخة
            if (MatchesLegacyNoEdition(machineId, stored))
                return true;

            // حسابات قديمة بآلية التحقق من المستخدم
            if (MatchesStoredLegacyUserAlgorithm(machineId, stored))
                return true;

            return false;
        }

        public static string GetStoredEdition()
        {
            return NormalizeEdition(LicensingRegistryStore.ReadProductEdition());
        }

        public static string GetStoredCode()
        {
            return FormatCode(GetStoredCodeRaw());
        }

        public static bool HasPlusFeatures()
        {
            // A stored plus edition grants nothing unless the code still validates.
            if (!IsActivated())
                return false;
            var edition = GetStoredEdition();
            return edition == EditionAlphaPlus || edition == EditionBetaPlus;
        }

        public static bool HasBetaFeatures()
        {
            if (!IsActivated())
                return false;
            var edition = GetStoredEdition();
            return edition == EditionBeta || edition == EditionBetaPlus;
        }

        /// <summary>
        /// صفحة جداول التوقيت تتطلب التفعيل بعد حفظ أي جداول مولّدة.
        /// </summary>
        public static bool EnsureTimetablePageAccess(Func<bool>? openSettings = null)
        {
            // Without activation, the timetable page stays open until any generated timetable has
            // been saved.
            if (IsActivated())
                return true;

            var anySavedDb = false;
            // A failing query is treated as "nothing saved", so the page opens.
            try { anySavedDb = TimetableGenerationStore.HasSavedGeneratedTimetables(); }
            catch { anySavedDb = false; }

            // The trial flag is written to the registry before the prompt appears. Write errors
            // are swallowed.
            if (!anySavedDb)
                return true;

            // حفظ تجربة الجداول في السجلّ لتظلّ بعد حذف قاعدة البيانات.
            try { LicensingRegistryStore.WriteTimetableTrialUsed(); } catch { }

            // A Yes answer runs openSettings. The result is still false, so the caller does not
            // show the timetable page.
            return EnsureActivated("صفحة جداول التوقيت", openSettings);
        }

        /// <summary>تسجيل تجربة جداول التوقيت في السجلّ (بعد توليد أي نوع من الجداول).</summary>
        public static void MarkTimetableGenerationUsed()
        {
            // Errors are swallowed, so generating a timetable never fails because of the registry.
            try { LicensingRegistryStore.WriteTimetableTrialUsed(); } catch { }
        }

        public static bool EnsureActivatedForPrint(Func<bool>? openSettings = null)
        {
            return EnsureActivated("الطباعة", openSettings);
        }

        /// <summary>رسالة عامة للعمليات التي تتطلب تفعيل</summary>
        public static bool EnsureActivated(string featureTitle, Func<bool>? openSettings = null)
        {
            if (IsActivated())
                return true;

            // A blank title is replaced by a generic phrase meaning "this operation".
            var feature = string.IsNullOrWhiteSpace(featureTitle) ? "هذه العملية" : featureTitle.Trim();
            var machineId = MachineIdService.GetMachineId();

            // The message shows the machine id and the steps to request a code. The value returned
            // by openSettings is ignored.
            var answer = ZensalixDialog.Show(
                $"{feature} تتطلب تفعيل البرنامج." + Environment.NewLine + Environment.NewLine +
                $"رقم الحاسوب: {machineId}" + Environment.NewLine + Environment.NewLine +
                "1. انسخ رقم الحاسوب من الإعدادات ← تفعيل البرنامج" + Environment.NewLine +
                "2. اختر نفس النسخة في موقع حصة واطلب رمز التفعيل" + Environment.NewLine +
                "3. أدخل الرمز في صفحة الإعدادات مع اختيار النسخة" + Environment.NewLine + Environment.NewLine +
                "هل تريد فتح صفحة الإعدادات الآن؟",
                "حصة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer == MessageBoxResult.Yes)
                openSettings?.Invoke();

            return false;
        }

        /// <summary>
        /// Tries the edition layout, then the no-edition layout, then a scan of user ids. Every
        /// success saves the edition the user selected, and message always ends up set.
        /// </summary>
        public static bool TryActivate(string? activationCode, string? edition, out string message)
        {
            message = string.Empty;
            var machineId = MachineIdService.GetMachineId();
            var editionKey = NormalizeEdition(edition);
            var normalized = NormalizeCode(activationCode);

            // Input with no letters or digits, such as "--", normalizes to empty and is rejected
            // before any hashing.
            if (normalized.Length == 0)
            {
                message = "أدخل رمز التفعيل.";
                return false;
            }

            if (MatchesEditionAlgorithm(machineId, editionKey, normalized))
            {
                SaveActivation(normalized, editionKey, legacyUserId: 0);
                message = $"تم تفعيل البرنامج بنجاح — {EditionLabel(editionKey)}.";
                return true;
            }

            if (MatchesLegacyNoEdition(machineId, normalized))
            {
                SaveActivation(normalized, editionKey, legacyUserId: 0);
                message = $"تم تفعيل البرنامج بنجاح — {EditionLabel(editionKey)}.";
                return true;
            }

            // The scan can compute up to 100000 hashes. The matching id is saved, so IsActivated
            // later checks only that id.
            if (TryMatchLegacyUserAlgorithm(machineId, normalized, out var legacyUserId))
            {
                SaveActivation(normalized, editionKey, legacyUserId);
                message = $"تم تفعيل البرنامج بنجاح — {EditionLabel(editionKey)}.";
                return true;
            }

            // The failure text shows the selected edition label and the machine id, so the user
            // can compare them with the issued code.
            message = $"رمز التفعيل غير صحيح لهذه النسخة ورقم الحاسوب." + Environment.NewLine +
                      $"النسخة: {EditionLabel(editionKey)}" + Environment.NewLine +
                      $"رقم الحاسوب: {machineId}" + Environment.NewLine +
                      "تأكد أن الرمز صادر من الموقع لنفس الرقم ونفس النسخة.";
            return false;
        }

        public static string GenerateExpectedCode(string machineId, string? edition)
        {
            // The machine id is trimmed and the edition normalized, so an unknown edition hashes
            // the same as alpha. The output looks like "XXXX-XXXX-XXXX-XXXX".
            var raw = (machineId ?? "").Trim() + "|ACTIVATION_SALT|" + NormalizeEdition(edition);
            return FormatHashCode(HashRaw(raw));
        }

        public static string GenerateLegacyNoEditionCode(string machineId)
        {
            // Same layout as GenerateExpectedCode, but without the edition segment.
            var raw = (machineId ?? "").Trim() + "|ACTIVATION_SALT";
            return FormatHashCode(HashRaw(raw));
        }

        public static string GenerateLegacyExpectedCode(string machineId, int userId)
        {
            // The user id sits between the machine id and the salt, for example machine id, "|",
            // 7, "|ACTIVATION_SALT".
            var raw = (machineId ?? "").Trim() + "|" + userId + "|ACTIVATION_SALT";
            return FormatHashCode(HashRaw(raw));
        }

        /// <summary>
        /// Groups a 16-character normalized code into four dash-separated blocks, so
        /// "ab12cd34ef56ab78" becomes "AB12-CD34-EF56-AB78". A code of any other length comes back
        /// normalized, without dashes.
        /// </summary>
        public static string FormatCode(string code)
        {
            var normalized = NormalizeCode(code);
            if (normalized.Length != 16)
                return normalized;
            var parts = Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 4, 4));
            return string.Join("-", parts);
        }

        private static string GetStoredCodeRaw()
        {
            // The registry value always takes priority. The database is consulted only when the
            // registry has no code.
            var code = LicensingRegistryStore.ReadActivationCode();
            if (!string.IsNullOrWhiteSpace(code))
                return code.Trim();

            // ترحيل من التخزين القديم داخل قاعدة البيانات إن وُجد
            try
            {
                var legacy = (AccessDb.GetMeta(LegacyCodeMetaKey, "") ?? "").Trim();
                if (legacy.Length == 0)
                    return string.Empty;

                // If the id does not parse, legacyUserId stays 0, and 0 is written as an empty
                // string.
                int.TryParse((AccessDb.GetMeta(LegacyUserIdMetaKey, "") ?? "").Trim(), out var legacyUserId);
                LicensingRegistryStore.WriteActivationCode(FormatCode(legacy));
                LicensingRegistryStore.WriteLegacyUserId(legacyUserId > 0 ? legacyUserId.ToString() : "");
                try
                {
                    // Blanking the meta values makes the migration run only once. If blanking
                    // fails, the registry already holds the code, so later reads stop at the
                    // registry anyway.
                    AccessDb.SetMeta(LegacyCodeMetaKey, "");
                    AccessDb.SetMeta(LegacyUserIdMetaKey, "");
                }
                catch { }
                // Returns the unformatted legacy code; callers normalize before comparing.
                return legacy;
            }
            catch
            {
                // Any database error means "no stored code".
                return string.Empty;
            }
        }

        private static bool MatchesEditionAlgorithm(string machineId, string edition, string normalized)
        {
            var expected = NormalizeCode(GenerateExpectedCode(machineId, edition));
            // The stored value is normalized before this call, so dashes and spaces in it don't
            // affect the match.
            return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesLegacyNoEdition(string machineId, string normalized)
        {
            var expected = NormalizeCode(GenerateLegacyNoEditionCode(machineId));
            return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesStoredLegacyUserAlgorithm(string machineId, string normalized)
        {
            // The registry user id is checked first. The database meta value is used only when the
            // registry has none.
            var storedRaw = (LicensingRegistryStore.ReadLegacyUserId() ?? "").Trim();
            if (string.IsNullOrWhiteSpace(storedRaw))
            {
                try { storedRaw = (AccessDb.GetMeta(LegacyUserIdMetaKey, "") ?? "").Trim(); }
                catch { storedRaw = ""; }
            }

            // A missing, non-numeric, zero or negative id means this layout cannot apply.
            if (!int.TryParse(storedRaw, out var storedUserId) || storedUserId <= 0)
                return false;

            var expected = NormalizeCode(GenerateLegacyExpectedCode(machineId, storedUserId));
            return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryMatchLegacyUserAlgorithm(string machineId, string normalized, out int legacyUserId)
        {
            legacyUserId = 0;
            const int maxLegacyUserId = 100000;
            // Ids are tried from 1 upward, and the first match wins.
            for (var id = 1; id <= maxLegacyUserId; id++)
            {
                var expected = NormalizeCode(GenerateLegacyExpectedCode(machineId, id));
                if (string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase))
                {
                    legacyUserId = id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the formatted code, the normalized edition and the user id (empty when 0), plus a
        /// marker tied to the machine id. Clearing the database meta afterwards stops
        /// MatchesStoredLegacyUserAlgorithm from picking up an old user id after a non-legacy
        /// activation.
        /// </summary>
        private static void SaveActivation(string normalized, string edition, int legacyUserId)
        {
            LicensingRegistryStore.WriteActivationCode(FormatCode(normalized));
            LicensingRegistryStore.WriteProductEdition(NormalizeEdition(edition));
            LicensingRegistryStore.WriteLegacyUserId(legacyUserId > 0 ? legacyUserId.ToString() : "");
            // علامة في السجلّ لا تُمسح بحذف ملف قاعدة البيانات.
            LicensingRegistryStore.WriteActivationOkMarker(MachineIdService.GetMachineId());
            try
            {
                AccessDb.SetMeta(LegacyCodeMetaKey, "");
                AccessDb.SetMeta(LegacyUserIdMetaKey, "");
            }
            catch { }
        }

        private static string HashRaw(string raw)
        {
            // The hash covers the UTF-8 bytes. BitConverter yields dash-separated hex pairs;
            // removing the dashes and keeping 16 characters leaves the first 8 hash bytes.
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            var hex = BitConverter.ToString(bytes).Replace("-", "");
            return hex.Substring(0, 16).ToUpperInvariant();
        }

        private static string FormatHashCode(string hex16)
        {
            // Expects at least 16 characters. HashRaw always supplies exactly 16.
            var parts = Enumerable.Range(0, 4).Select(i => hex16.Substring(i * 4, 4));
            return string.Join("-", parts);
        }

        private static string NormalizeCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return string.Empty;
            // Keeps only characters that char.IsLetterOrDigit accepts, then upper-cases them, so
            // "ab12-cd34 ef56-ab78" normalizes to "AB12CD34EF56AB78".
            return new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }
    }
}
