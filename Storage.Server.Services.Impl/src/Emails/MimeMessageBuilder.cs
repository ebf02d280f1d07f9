/*
 * Converts stored e-mail messages into MimeKit messages and builds new ones from plain and html
 * texts, optionally with an iCalendar part. The sender, recipients, headers and bodies are copied
 * over, and each attachment's bytes are read by ReadAttachment from its stream, its base64 text or
 * the file service. The overload that takes a user runs the plain conversion first and then fills
 * in any missing sender names. MessageToString and StringToMessage turn a message into UTF-8 text
 * and back.
 */
using DevGroup.iCalendar;
using DevGroup.iCalendar.Enums;
using DevGroup.iCalendar.Serialization;
using MimeKit;
using MimeKit.Utils;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Builds MIME messages from stored messages (with their attachments from file storage) and from
/// plain/html texts with an optional iCalendar part.
/// </summary>
public sealed class MimeMessageBuilder : IMimeMessageBuilder
{
    /// <summary>
    /// Used only by ReadAttachment, for attachments that have nothing but a FileId.
    /// </summary>
    private readonly IFileService _fileService;

    public MimeMessageBuilder(IFileService fileService)
    {
        _fileService = fileService;
    }

    /// <summary>
    /// The user's name is used as the sender's display name when the message has none.
    /// </summary>
    public MimeMessage ToMimeMessage(EmailMessage message, User user)
    {
        var mime = ToMimeMessage(message);
        // A null user leaves the converted message as it is, and sender mailboxes that already
        // have a name keep it.
        if (user != null)
        {
            foreach (var mailbox in mime.From.Mailboxes.Where(m => string.IsNullOrEmpty(m.Name)))
            {
                mailbox.Name = user.Name;
            }
        }
        return mime;
    }

    public MimeMessage ToMimeMessage(EmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var mime = new MimeMessage();
        // The From object wins over the flat fields, but each part falls back on its own: a From
        // with a null Name takes FromDisplayName. Without an address, no From mailbox is added at
        // all.
        var fromAddress = message.From?.Address ?? message.FromAddress;
        var fromName = message.From?.Name ?? message.FromDisplayName;
        if (!string.IsNullOrWhiteSpace(fromAddress))
            mime.From.Add(new MailboxAddress(fromName ?? string.Empty, fromAddress));

        AddAddresses(mime.To, message.To);
        AddAddresses(mime.Cc, message.Cc);
        AddAddresses(mime.Bcc, message.Bcc);
        if (!string.IsNullOrWhiteSpace(message.ReplyTo))
            AddAddresses(mime.ReplyTo, new List<string> { message.ReplyTo });

        mime.Subject = message.Subject ?? string.Empty;
        // SpecifyKind relabels the stored value as UTC without converting it, so a local time
        // would be sent as if it were UTC.
        mime.Date = message.Date.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(message.Date.Value, DateTimeKind.Utc))
            : DateTimeOffset.UtcNow;
        // A stored Message-ID is kept as it is, and a blank one is replaced by a newly generated
        // id.
        mime.MessageId = string.IsNullOrWhiteSpace(message.MessageId) ? MimeUtils.GenerateMessageId() : message.MessageId;
        if (!string.IsNullOrWhiteSpace(message.MimeReplyToId))
            mime.InReplyTo = message.MimeReplyToId;
        if (message.Important)
            mime.Importance = MessageImportance.High;

        // A read receipt asked for goes to the sender.
        if (message.IsDispositionNotificationTo && !string.IsNullOrWhiteSpace(fromAddress))
            mime.Headers.Add(HeaderId.DispositionNotificationTo, fromAddress);
        if (message.IsReturnReceiptTo && !string.IsNullOrWhiteSpace(fromAddress))
            mime.Headers.Add(HeaderId.ReturnReceiptTo, fromAddress);

        var builder = new BodyBuilder
        {
            TextBody = message.Body,
            HtmlBody = message.HtmlBody
        };

        foreach (var attachment in message.Attachments ?? new List<EmailMessageAttachment>())
        {
            var content = ReadAttachment(attachment);
            // An attachment with no content source is left out of the message rather than added
            // empty.
            if (content == null)
                continue;

            // ContentType is tried before MimeType; when both are missing or fail to parse, the
            // part is sent as application/octet-stream.
            var contentType = ContentType.TryParse(attachment.ContentType ?? attachment.MimeType ?? string.Empty, out var parsed)
                ? parsed
                : new ContentType("application", "octet-stream");
            var fileName = attachment.FileName ?? "attachment";

            // Body parts referenced from the html by cid go in as linked resources.
            var entity = attachment.IsBodyPart && !string.IsNullOrEmpty(attachment.Cid)
                ? builder.LinkedResources.Add(fileName, content, contentType)
                : builder.Attachments.Add(fileName, content, contentType);
            // A Cid is also set on ordinary attachments, not only on linked resources.
            if (!string.IsNullOrEmpty(attachment.Cid))
                entity.ContentId = attachment.Cid;
        }

        mime.Body = builder.ToMessageBody();
        return mime;
    }

    public MimeMessage Create(
        string subject,
        string plainText,
        string htmlText,
        MailboxAddress from,
        List<MailboxAddress> to,
        CalendarDav calendar = null)
    {
        var mime = new MimeMessage();
        if (from != null)
            mime.From.Add(from);
        foreach (var address in to ?? new List<MailboxAddress>())
        {
            if (address != null)
                mime.To.Add(address);
        }
        mime.Subject = subject ?? string.Empty;
        mime.Date = DateTimeOffset.UtcNow;
        mime.MessageId = MimeUtils.GenerateMessageId();

        var builder = new BodyBuilder
        {
            TextBody = plainText,
            HtmlBody = htmlText
        };
        var body = builder.ToMessageBody();

        if (calendar != null)
        {
            // The calendar goes as a text/calendar alternative (with its METHOD, so mail clients
            // show it as an invitation) beside the texts, as mail clients expect.
            var calendarText = new CalendarSerializer().SerializeToString(calendar);
            var calendarPart = new TextPart("calendar") { Text = calendarText };
            calendarPart.ContentType.Charset = "utf-8";
            // The enum name is sent upper-cased as the method parameter, and Method.None adds no
            // parameter.
            if (calendar.Method != Method.None)
                calendarPart.ContentType.Parameters.Add("method", calendar.Method.ToString().ToUpperInvariant());

            // When both texts exist, the calendar is appended to the existing alternative as its
            // last part. Any other body, such as a single text part, is wrapped in a new
            // alternative first.
            var alternative = body as MultipartAlternative ?? new MultipartAlternative { body };
            alternative.Add(calendarPart);
            body = alternative;
        }

        mime.Body = body ?? new TextPart("plain") { Text = string.Empty };
        return mime;
    }

    public MimeMessage Create(
        string subject,
        string plainText,
        string htmlText,
        MailboxAddress from,
        MailboxAddress to,
        CalendarDav calendar = null)
    {
        // A null recipient gives an empty To list, because the list overload skips null entries.
        return Create(subject, plainText, htmlText, from, new List<MailboxAddress> { to }, calendar);
    }

    public string MessageToString(MimeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var stream = new MemoryStream();
        message.WriteTo(FormatOptions.Default, stream);
        // The whole message, headers included, is decoded as UTF-8; StringToMessage reverses this
        // by encoding the text as UTF-8 and parsing it.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public MimeMessage StringToMessage(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        return MimeMessage.Load(stream);
    }

    private static void AddAddresses(InternetAddressList list, List<string> addresses)
    {
        if (addresses == null)
            return;
        // Null, empty and whitespace entries are skipped.
        foreach (var address in addresses.Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            // Each entry may be a bare address or "Name <address>", or a comma separated list.
            if (InternetAddressList.TryParse(address, out var parsed))
                list.AddRange(parsed);
            else
                list.Add(new MailboxAddress(string.Empty, address.Trim()));
        }
    }

    /// <summary>
    /// The content comes from the attachment's stream, its base64 text or the stored file.
    /// </summary>
    private byte[]? ReadAttachment(EmailMessageAttachment attachment)
    {
        // The sources are tried in order (stream, base64, file id), and the first one present wins
        // even if the others are set too.
        if (attachment.Stream != null)
        {
            using var memory = new MemoryStream();
            // A seekable stream is rewound so it is copied whole even after an earlier read; a
            // non-seekable one is copied from its current position.
            if (attachment.Stream.CanSeek)
                attachment.Stream.Position = 0;
            attachment.Stream.CopyTo(memory);
            return memory.ToArray();
        }

        if (!string.IsNullOrEmpty(attachment.Base64))
        {
            var base64 = attachment.Base64;
            // For example, "data:image/png;base64,iVBO" is decoded from "iVBO". Text without the
            // "data:" prefix is decoded whole, and invalid base64 makes Convert throw a
            // FormatException.
            var comma = base64.IndexOf(',');
            // A data URL ("data:image/png;base64,...") keeps its data after the comma.
            if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                base64 = base64[(comma + 1)..];
            return Convert.FromBase64String(base64);
        }

        if (attachment.FileId.HasValue)
        {
            using var stream = _fileService.GetStream(attachment.FileId.Value);
            // When the file service returns no stream, null is returned and the caller skips the
            // attachment.
            if (stream == null)
                return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        return null;
    }
}
