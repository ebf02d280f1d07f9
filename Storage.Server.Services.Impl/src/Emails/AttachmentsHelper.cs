/*
 * Turns the MIME body parts of a parsed message into attachment records on an EmailMessage,
 * optionally capturing the text of the first calendar invite, and removes duplicates from
 * attachment lists. ExtractAttachments walks every body part, decodes each one through
 * GetMemoryStream, and adds each decoded length to the message size. IsInvite marks calendar
 * content so that unnamed invites still get a file name and an invite body can be read.
 * RemoveDuplicates works on its own: it keeps the first occurrence of each attachment, keyed by
 * content hash where one exists.
 */
using FileStorage.Contracts.Rest.Impl.FileStorage;
using MimeKit;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Impl.Emails;

public static class AttachmentsHelper
{
    /// <summary>
    /// Keeps input order and the first occurrence wins. Hashed and unhashed attachments are tracked
    /// in separate sets, so an attachment with a hash never collides with one without. For example,
    /// two entries both hashed "x" keep only the first; two unhashed entries with the same name,
    /// type, size and Cid also keep only the first.
    /// </summary>
    public static List<EmailMessageAttachment> RemoveDuplicates(List<EmailMessageAttachment> attachments)
    {
        ArgumentNullException.ThrowIfNull(attachments, nameof(attachments));

        var seenHashes = new HashSet<string>(StringComparer.Ordinal);
        var seenAttachmentKeys = new HashSet<(string FileName, string MimeType, long Size, string Cid)>();
        var uniqueAttachments = new List<EmailMessageAttachment>(attachments.Count);

        foreach (var attachment in attachments)
        {
            // HashSet.Add returns false when the key is already present, so one call both records
            // the key and decides whether the attachment is unique.
            var isUnique = string.IsNullOrEmpty(attachment.Hash)
                ? seenAttachmentKeys.Add(GetKey(attachment))
                : seenHashes.Add(attachment.Hash);
            if (!isUnique)
                continue;

            uniqueAttachments.Add(attachment);
        }

        return uniqueAttachments;

        // Nulls become empty strings, so a null file name and an empty file name produce the same
        // key.
        static (string FileName, string MimeType, long Size, string Cid) GetKey(EmailMessageAttachment attachment)
        {
            return (
                attachment.FileName ?? string.Empty,
                attachment.MimeType ?? string.Empty,
                attachment.Size,
                attachment.Cid ?? string.Empty
            );
        }
    }

    /// <summary>
    /// Replaces em.Attachments with a fresh list, discarding any earlier entries, but adds to
    /// em.Size instead of assigning it. An invite is returned only when checkEventInvite is true
    /// and a calendar part is found; otherwise the result is null.
    /// </summary>
    public static MessageLinkedEventInvite? ExtractAttachments(MimeMessage message, EmailMessage em, bool checkEventInvite = false)
    {
        ArgumentNullException.ThrowIfNull(em, nameof(em));
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        MessageLinkedEventInvite? invite = null;

        em.Attachments = new List<EmailMessageAttachment>();

        var attachmentsSize = 0L;
        foreach (var bodyPart in message.BodyParts)
        {
            var isInvite = IsInvite(bodyPart);
            // Parts flagged as attachments keep only metadata, because their stream is disposed at
            // the end of this block. A part without a file name still counts toward the size but
            // produces no record. IsBodyPart is true only when the part has a Content-ID.
            if (bodyPart.IsAttachment)
            {
                using var ms = GetMemoryStream(bodyPart);
                attachmentsSize += ms.Length;
                var fileName = bodyPart.ContentDisposition?.FileName ?? bodyPart.ContentType.Name;
                if (!string.IsNullOrEmpty(fileName))
                {
                    var att =
                        new EmailMessageAttachment
                        {
                            FileName = fileName,
                            MimeType = bodyPart.ContentType.MimeType,
                            Size = ms.Length,
                            MessageId = em.Id,
                            OwnerId = em.OwnerId,
                            Cid = (bodyPart as MimePart)?.ContentId,
                            IsBodyPart = !string.IsNullOrEmpty((bodyPart as MimePart)?.ContentId),
                        };
                    em.Attachments.Add(att);

                    if (checkEventInvite && invite == null && isInvite)
                    {
                        ms.Position = default;
                        // The reader detects the encoding from byte order marks, uses the default
                        // buffer size and leaves ms open, so the outer using still owns its
                        // disposal.
                        using var reader = new StreamReader(ms, null, true, -1, true);
                        invite = new MessageLinkedEventInvite
                                 {
                                     EmailMessage = em,
                                     CalDavBody = reader.ReadToEnd()
                                 };
                    }
                }
                continue;
            }

            // Non-attachment leaf parts, such as inline text or calendar bodies, keep their
            // decoded stream on the record and are not disposed here, so the stream lives on with
            // em.Attachments.
            if (bodyPart is MimePart mp)
            {
                var ms = GetMemoryStream(mp);
                // Every decoded part is counted, including plain-text and HTML bodies, so em.Size
                // grows even for parts that get no record below.
                attachmentsSize += ms.Length;

                var ct = mp.ContentType;
                var fileName = mp.FileName ?? mp.ContentDisposition?.FileName ?? ct.Name;
                // A calendar part without any name gets a fixed name, which ensures it is still
                // recorded as an attachment.
                if (fileName.IsNullOrEmpty() && isInvite)
                {
                    fileName = "invite.ics";
                }
                if (!string.IsNullOrEmpty(fileName))
                {
                    var att =
                        new EmailMessageAttachment
                        {
                            FileName = fileName,
                            MimeType = ct.MimeType,
                            Size = ms.Length,
                            Stream = ms,
                            Cid = mp.ContentId,
                            IsBodyPart = true,
                            MessageId = em.Id,
                            OwnerId = em.OwnerId
                        };
                    em.Attachments.Add(att);
                }

                // The invite == null check means only the first calendar part in the message is
                // captured, whether it came from this branch or the attachment branch above.
                if (checkEventInvite && invite == null && isInvite)
                {
                    ms.Position = default;
                    using var reader = new StreamReader(ms, null, true, -1, true);
                    invite = new MessageLinkedEventInvite
                             {
                                 EmailMessage = em,
                                 CalDavBody = reader.ReadToEnd()
                             };
                }
            }
        }

        em.Size += attachmentsSize;
        em.HasAttachments = em.Attachments.Count > 0;

        return invite;
    }

    private static bool IsInvite(MimeEntity bodyPart)
        //text/calendar; charset="utf-8"; method=REPLY; name="invite.ics"
        => bodyPart.ContentType.MimeType == "application/ics" || bodyPart.ContentType.MimeType == "text/calendar";

    /// <summary>
    /// Embedded message/rfc822 parts are serialized whole, and ordinary MIME parts have their
    /// transfer encoding decoded (for example base64 to raw bytes). Any other entity, or a part
    /// with no content, yields an empty stream. The position is reset to zero so callers can read
    /// from the start, and the caller owns disposal.
    /// </summary>
    public static MemoryStream GetMemoryStream(MimeEntity attachment)
    {
        var ms = new MemoryStream();
        if (attachment is MessagePart rfc822)
        {
            if (rfc822.Message != null)
                // https://github.com/jstedfast/MimeKit/issues/526
                rfc822.Message.WriteTo(ms);
        }
        else if (attachment is MimePart attachmentPart)
        {
            attachmentPart.Content?.DecodeTo(ms);
        }

        ms.Position = default;
        return ms;
    }
}
