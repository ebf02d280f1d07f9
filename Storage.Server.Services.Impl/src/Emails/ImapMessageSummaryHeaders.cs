/*
 * Defines the fixed header set requested with IMAP message summaries and derives Message-ID,
 * importance and read state from those headers and the summary flags. CreateRequest always adds
 * UniqueId to the requested items. The reader methods go through GetHeader, which returns null for
 * a null summary or a missing header list instead of throwing.
 */
using MailKit;
using MimeKit;
using MimeKit.Utils;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Builds IMAP-summary fetch requests with a fixed set of headers and reads values from those headers.
/// </summary>
public static class ImapMessageSummaryHeaders
{
    /// <summary>
    /// The headers <see cref="CreateRequest"/> asks the server for.
    /// </summary>
    public static readonly HeaderSet RequestedHeaders = new HeaderSet { HeaderId.MessageId, HeaderId.Importance, HeaderId.Priority, HeaderId.References, HeaderId.ReplyTo, HeaderId.DispositionNotificationTo };

    /// <summary>
    /// Builds a fetch request for the given items plus the unique id, asking for the headers in
    /// <see cref="RequestedHeaders"/>.
    /// </summary>
    public static IFetchRequest CreateRequest(MessageSummaryItems items)
    {
        // UniqueId is ORed in, so every fetched summary carries its UID whatever items the caller
        // passes.
        return new FetchRequest(items | MessageSummaryItems.UniqueId)
        {
            Headers = RequestedHeaders
        };
    }

    /// <summary>
    /// Message-ID of the message without the angle brackets or any surrounding whitespace, or null when the
    /// header is absent.
    /// </summary>
    public static string? GetMessageId(IMessageSummary summary)
    {
        string? header = GetHeader(summary, HeaderId.MessageId);
        if (string.IsNullOrWhiteSpace(header))
        {
            return null;
        }

        // The first id found in the header is taken; when none can be parsed, the trimmed header is used.
        string? first = MimeUtils.EnumerateReferences(header).FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? header.Trim().Trim('<', '>') : first;
    }

    /// <summary>
    /// Whether a message is important: its Importance header is high, its priority header is the highest,
    /// or it carries the <c>\Flagged</c> flag.
    /// </summary>
    public static bool IsImportant(IMessageSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        if (IsHighImportance(GetHeader(summary, HeaderId.Importance)) || IsHighestPriority(GetHeader(summary, HeaderId.Priority)))
        {
            return true;
        }

        // Flags is null when flags were not fetched, and then only the headers decide.
        return summary.Flags.HasValue && summary.Flags.Value.HasFlag(MessageFlags.Flagged);
    }

    /// <summary>
    /// Whether a message is treated as read: it carries the <c>\Seen</c> flag, or its
    /// <c>Disposition-Notification-To</c> header matches the address in its <c>From</c> header.
    /// </summary>
    public static bool WasRead(IMessageSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        // A \Seen flag decides alone; the header comparison runs only without it.
        if (summary.Flags != null && summary.Flags.Value.HasFlag(MessageFlags.Seen))
        {
            return true;
        }

        string? dispositionNotificationTo = GetHeader(summary, HeaderId.DispositionNotificationTo);
        if (dispositionNotificationTo == null)
        {
            return false;
        }

        string? fromHeader = GetHeader(summary, HeaderId.From);
        // From is parsed and re-serialized with ToString(true), then compared to the raw
        // Disposition-Notification-To value by ordinal equality, so any difference in formatting
        // or case counts as unread. A missing or unparsable From becomes an empty string.
        string fromAddress = fromHeader != null && InternetAddressList.TryParse(fromHeader, out InternetAddressList? from)
            ? from.ToString(true)
            : string.Empty;
        return dispositionNotificationTo == fromAddress;
    }

    /// <summary>
    /// Only the word "high", ignoring case and surrounding whitespace, counts; "High " is true and
    /// "highest" is false.
    /// </summary>
    internal static bool IsHighImportance(string? value) => value != null && value.Trim().Equals("high", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The priority value is a number from <c>1</c> (highest) to <c>5</c> (lowest); only a leading <c>1</c>
    /// not followed by another digit counts as highest.
    /// </summary>
    internal static bool IsHighestPriority(string? value)
    {
        string trimmed = value?.TrimStart() ?? string.Empty;
        // "1" and " 1 (Highest)" count as highest, because the character after the 1 is not a
        // digit; "10", "2" and an empty or null value do not.
        return trimmed.Length > 0 && trimmed[0] == '1' && (trimmed.Length == 1 || !char.IsDigit(trimmed[1]));
    }

    private static string? GetHeader(IMessageSummary summary, HeaderId id)
    {
        return (summary == null) ? null : summary.Headers?[id];
    }
}
