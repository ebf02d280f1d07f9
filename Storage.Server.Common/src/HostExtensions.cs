using System;

namespace Storage.Server.Common
{
    /// <summary>
    /// Request host helpers.
    /// </summary>
    public static class HostExtensions
    {
        /// <summary>
        /// The domain of a request host ("Mail.Example.com:8443", or a URL) as the per-host message
        /// settings are keyed: lower case, without scheme, port or path; an empty string for none.
        /// </summary>
        public static string GetDomain(this string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return string.Empty;

            var value = host.Trim();
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                && value.Contains("://", StringComparison.Ordinal))
                return uri.Host.ToLowerInvariant();

            var end = value.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0)
                value = value.Substring(0, end);

            // An IPv6 literal keeps its brackets; only a trailing ":port" is cut.
            var colon = value.LastIndexOf(':');
            if (colon > 0 && value.IndexOf(']') < colon && int.TryParse(value.AsSpan(colon + 1), out _))
                value = value.Substring(0, colon);

            return value.ToLowerInvariant();
        }
    }
}
