namespace Zensalix.Models
{
    public class TelvoroWebsiteSettings
    {
        public const string DefaultApiBaseUrl = "https://telvoro.example";

        public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        public bool IsConfigured()
        {
            // The '@' must come after at least one character, so "@x" is rejected. The address is
            // not otherwise validated.
            return !string.IsNullOrWhiteSpace(Email) && Email.IndexOf('@') > 0
                && !string.IsNullOrWhiteSpace(Password);
        }

        public string NormalizedBaseUrl() => WebsiteUrl(DefaultApiBaseUrl);

        /// <summary>
        /// The TELVORO_WEBSITE_URL environment variable, when set, replaces the website's fixed
        /// address (given as defaultUrl) for the account calls and the update check alike, e.g.
        /// http://127.0.0.1:5080 for a stand-in of the website on this machine. Unset, the fixed
        /// address stays.
        /// </summary>
        public static string WebsiteUrl(string defaultUrl)
        {
            var url = (System.Environment.GetEnvironmentVariable("TELVORO_WEBSITE_URL") ?? "").Trim().TrimEnd('/');
            return url.Length > 0 ? url : defaultUrl;
        }
    }
}
