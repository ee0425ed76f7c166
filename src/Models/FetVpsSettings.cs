/*
 * Holds the API address, key and time limit for remote Fet runs; being configured requires a
 * non-blank address and key.
 */
using System;

namespace Zensalix.Models
{
    public class FetVpsSettings
    {
        public string ApiBaseUrl { get; set; } = "http://203.0.113.10";
        public string ApiKey { get; set; } = string.Empty;
        public int TimeLimitSeconds { get; set; }

        public bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(ApiBaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);
        }

        public string NormalizedBaseUrl()
        {
            // Trailing slashes are trimmed so paths can be appended; a blank address falls back to
            // the default.
            var url = (ApiBaseUrl ?? "").Trim().TrimEnd('/');
            return url.Length == 0 ? "http://203.0.113.10" : url;
        }
    }
}
