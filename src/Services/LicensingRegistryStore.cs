using System;
using Microsoft.Win32;

namespace Zensalix.Services
{
    /// <summary>
    /// بيانات التفعيل في سجلّ المستخدم (HKEY_CURRENT_USER\Software\Telvoro) حتى لا يمحوها حذف
    /// قاعدة البيانات. Mono keeps the same key in its own registry files on Linux.
    /// </summary>
    public static class LicensingRegistryStore
    {
        private const string KeyPath = @"Software\Telvoro";

        private const string ValueActivationCode = "ActivationCode";
        private const string ValueLegacyUserId = "ActivationLegacyUserId";
        private const string ValueProductEdition = "ProductEdition";
        private const string ValueActivationOk = "ActivationOk";
        private const string ValueTimetableTrialUsed = "TimetableTrialUsed";

        public static string ReadActivationCode() => ReadValue(ValueActivationCode);

        public static string ReadLegacyUserId() => ReadValue(ValueLegacyUserId);

        public static string ReadProductEdition() => ReadValue(ValueProductEdition);

        public static void WriteActivationCode(string code) => WriteValue(ValueActivationCode, code);

        public static void WriteLegacyUserId(string userId) => WriteValue(ValueLegacyUserId, userId);

        public static void WriteProductEdition(string edition) => WriteValue(ValueProductEdition, edition);

        /// <summary>Records the machine id that was activated.</summary>
        public static void WriteActivationOkMarker(string machineId)
        {
            WriteValue(ValueActivationOk, (machineId ?? "").Trim());
        }

        /// <summary>Records that the timetable trial has been used; never cleared by the program.</summary>
        public static void WriteTimetableTrialUsed()
        {
            WriteValue(ValueTimetableTrialUsed, "1");
        }

        /// <summary>Missing key, missing value or any registry error reads as empty text.</summary>
        private static string ReadValue(string name)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
                return Convert.ToString(key?.GetValue(name)) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Errors propagate so a failed activation save is not reported as done.</summary>
        private static void WriteValue(string name, string value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (key == null)
                throw new InvalidOperationException("تعذّر فتح سجلّ البرنامج.");
            key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
        }
    }
}
