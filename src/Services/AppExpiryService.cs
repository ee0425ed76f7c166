using System;
using System.Globalization;
using System.Windows;

namespace Zensalix.Services
{
    /// <summary>
    /// صلاحية هذه النسخة: بعد تاريخ الانتهاء يُغلق البرنامج عند التشغيل قبل نافذة الدخول.
    /// </summary>
    public static class AppExpiryService
    {
        /// <summary>
        /// The last day this build runs (the end of the 2026/2027 school year). The program
        /// carries no other expiry date.
        /// </summary>
        public static readonly DateTime ExpiryDate = new DateTime(2027, 8, 31);

        /// <summary>True once the calendar date is past ExpiryDate; the expiry day itself still runs.</summary>
        public static bool IsExpired(DateTime today)
        {
            return today.Date > ExpiryDate.Date;
        }

        /// <summary>
        /// Called by Application_Startup after the database is ready. When the build has expired
        /// it tells the user, shuts the program down and returns true.
        /// </summary>
        public static bool BlockIfExpired()
        {
            if (!IsExpired(DateTime.Today))
                return false;

            ZensalixDialog.Show(
                "انتهت صلاحية هذه النسخة من البرنامج بتاريخ " +
                ExpiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "." + Environment.NewLine + Environment.NewLine +
                "حمّل آخر إصدار من موقع حصة ثم أعد تشغيل البرنامج.",
                "حصة",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            Application.Current?.Shutdown();
            return true;
        }
    }
}
