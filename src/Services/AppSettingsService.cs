using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// The program's login password, kept in AppMeta like the other settings. A database that
    /// has never stored one logs in with the factory default "1234".
    /// </summary>
    public static class AppSettingsService
    {
        /// <summary>كلمة المرور الافتراضية عند أول تشغيل.</summary>
        public const string DefaultLoginPassword = "1234";

        private const string MetaLoginPassword = "LoginPassword";

        /// <summary>
        /// A missing or empty stored value gives the default, so a new database always opens
        /// with "1234".
        /// </summary>
        public static string GetLoginPassword()
        {
            var stored = AccessDb.GetMeta(MetaLoginPassword, DefaultLoginPassword);
            return string.IsNullOrEmpty(stored) ? DefaultLoginPassword : stored;
        }

        /// <summary>Stored exactly as typed; LoginWindow compares it case-sensitively.</summary>
        public static void SetLoginPassword(string password)
        {
            AccessDb.SetMeta(MetaLoginPassword, password ?? string.Empty);
        }
    }
}
