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

        public string NormalizedBaseUrl() => DefaultApiBaseUrl;
    }
}
