/*
 * Reads the IMAP and SMTP connect timeouts and the per-server IMAP concurrency limit from
 * configuration. Each value falls back to a default when configuration is null, the key is
 * missing, or the value is not a positive integer.
 */
using Microsoft.Extensions.Configuration;
using System.Globalization;

namespace Storage.Server.Services.Impl.Emails;

public static class EmailConnectionTimeouts
{
    public const string ImapConnectTimeoutKey = "EmailConnection:ImapConnectTimeoutSeconds";
    public const string SmtpConnectTimeoutKey = "EmailConnection:SmtpConnectTimeoutSeconds";
    public const string ImapMaxConcurrentPerServerKey = "EmailConnection:ImapMaxConcurrentPerServer";

    public const int DefaultImapMaxConcurrentPerServer = 10;

    public const int DefaultConnectTimeoutSeconds = 30;

    public static TimeSpan GetImapConnectTimeout(IConfiguration? configuration) =>
        Read(configuration, ImapConnectTimeoutKey);

    public static TimeSpan GetSmtpConnectTimeout(IConfiguration? configuration) =>
        Read(configuration, SmtpConnectTimeoutKey);

    /// <summary>
    /// Missing, non-numeric, zero or negative values give 10. For example, "4" gives 4 and "abc"
    /// gives 10.
    /// </summary>
    public static int GetImapMaxConcurrentPerServer(IConfiguration? configuration)
    {
        var value = configuration?.GetSection(ImapMaxConcurrentPerServerKey)?.Value;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
        {
            seconds = DefaultImapMaxConcurrentPerServer;
        }

        return seconds;
    }

    /// <summary>
    /// Values are whole seconds parsed with the invariant culture. For example, "45" gives 45 s,
    /// while "1.5" fails integer parsing and gives 30 s.
    /// </summary>
    private static TimeSpan Read(IConfiguration? configuration, string key)
    {
        var value = configuration?.GetSection(key)?.Value;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
        {
            seconds = DefaultConnectTimeoutSeconds;
        }

        return TimeSpan.FromSeconds(seconds);
    }
}
