/*
 * Mail message record carrying headers, bodies, recipients, thread links, folder placement, and
 * send and sync state for SMTP and IMAP. Uid is the numeric external key, and ExternalId is its
 * string view. Clone makes a shallow copy with fresh recipient and label lists, and ToString gives
 * a short log form.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessage
{
    public long Id { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// From holds the sender as an address object. FromAccount, FromAddress and FromDisplayName are
    /// separate fields that nothing in this class keeps in step with it.
    /// </summary>
    public EmailMessageAddress From { get; set; }
    public long? FromAccount { get; set; }
    public string FromAddress { get; set; }
    public string FromDisplayName { get; set; }
    public string HtmlBody { get; set; }
    public long OwnerId { get; set; }
    public long? ParentId { get; set; }
    public bool HasChildren { get; set; }
    public long FolderId { get; set; }
    public List<string> To { get; set; }
    public List<string> Cc { get; set; }
    public List<string> Bcc { get; set; }
    public string ReplyTo { get; set; }
    public string ToName { get; set; }
    public bool HasAttachments { get; set; }
    public bool WasRead { get; set; }
    public bool WasSent { get; set; }
    public AutoSubmittedType AutoSubmitted { get; set; }
    public bool IsReturnReceiptTo { get; set; }
    public bool IsDispositionNotificationTo { get; set; }
    public bool MdnSent { get; set; }
    public bool Important { get; set; }
    public string MimeReplyToId { get; set; }
    public bool IsDeleted { get; set; }
    public bool WasReplied { get; set; }
    public string MessageId { get; set; }
    /// <summary>
    /// ThreadId, HasThreadAttachments and ThreadCount describe the whole conversation.
    /// HasThreadAttachments is nullable, so null stays distinct from false.
    /// </summary>
    public string ThreadId { get; set; }
    public bool? HasThreadAttachments { get; set; }
    public int ThreadCount { get; set; }

    /// <summary>
    ///     Массив вложений.
    /// </summary>
    public List<EmailMessageAttachment> Attachments { get; set; }

    /// <summary>
    ///     Массив дочерних (веточка разговора).
    /// </summary>
    public List<EmailMessage> Children { get; set; }

    public long? ReplyToId { get; set; }

    public List<long> Labels { get; set; }

    /// <summary>
    ///     Дата сообщения.
    /// </summary>
    public DateTime? Date { get; set; }

    public DateTime? Timestamp { get; set; }
    public long Size { get; set; }
    public string CsMd5 { get; set; }
    public string CsUid { get; set; }
    /// <summary>
    /// Uid is the message number as a long, and ExternalId reads and writes the same value as text.
    /// </summary>
    public long Uid { get; set; }
    public long? TaskId { get; set; }

    /// <summary>
    /// Игнорирует права доступа (если переписка личная).
    /// </summary>
    public bool IgnoreRights { get; set; }
    public EventInviteStatus EventInviteStatus { get; set; }
    public DateTime? SendTime { get; set; }
    public EmailMessageSendState? SendState { get; set; }
    public string SendErrorText { get; set; }
    public string SmtpError { get; set; }
    public string ImapError { get; set; }
    /// <summary>
    /// SmtpStatus and ImapStatus track send state and IMAP state separately, and each has its own
    /// error text field above.
    /// </summary>
    public EmailMessageSmtpStatus SmtpStatus { get; set; }
    public EmailMessageImapStatus ImapStatus { get; set; }
    public int FolderVersion { get; set; }
    public EmailMessageStatus Status { get; set; }

    /// <summary>
    /// The getter formats Uid and the setter parses it back. A null, empty or non-numeric string,
    /// or one beyond the long range, stores 0. For example, "123" gives Uid 123 and "abc" gives 0.
    /// </summary>
    public string ExternalId
    {
        get => Uid.ToString();
        set => Uid = long.TryParse( value, out long uid ) ? uid : 0;
    }

    /// <summary>
    /// Id 42 with Subject Hi gives "42 Hi"; a null Subject leaves "42 ".
    /// </summary>
    public override string ToString()
    {
        return $"{Id} {Subject}";
    }

    /// <summary>
    /// Shallow copy: To, Cc, Bcc and Labels become new lists, so adding to them on the copy leaves
    /// the original unchanged, while From is the same object in both. FromAccount, FromAddress,
    /// FromDisplayName, Attachments and Children are not set, so they stay null on the copy. Any
    /// new property has to be added here to be copied.
    /// </summary>
    public EmailMessage Clone()
    {
        return new EmailMessage
        {
            Id = Id,
            Subject = Subject,
            Body = Body,
            From = From,
            HtmlBody = HtmlBody,
            OwnerId = OwnerId,
            ParentId = ParentId,
            HasChildren = HasChildren,
            FolderId = FolderId,
            To = To?.ToList(),
            Cc = Cc?.ToList(),
            Bcc = Bcc?.ToList(),
            ReplyTo = ReplyTo,
            ToName = ToName,
            HasAttachments = HasAttachments,
            WasRead = WasRead,
            WasSent = WasSent,
            AutoSubmitted = AutoSubmitted,
            IsReturnReceiptTo = IsReturnReceiptTo,
            IsDispositionNotificationTo = IsDispositionNotificationTo,
            MdnSent = MdnSent,
            Important = Important,
            MimeReplyToId = MimeReplyToId,
            IsDeleted = IsDeleted,
            WasReplied = WasReplied,
            MessageId = MessageId,
            ThreadId = ThreadId,
            HasThreadAttachments = HasThreadAttachments,
            ThreadCount = ThreadCount,
            ReplyToId = ReplyToId,
            Labels = Labels?.ToList(),
            Date = Date,
            Timestamp = Timestamp,
            Size = Size,
            CsMd5 = CsMd5,
            CsUid = CsUid,
            Uid = Uid,
            TaskId = TaskId,
            IgnoreRights = IgnoreRights,
            EventInviteStatus = EventInviteStatus,
            SendTime = SendTime,
            SendState = SendState,
            SendErrorText = SendErrorText,
            SmtpError = SmtpError,
            ImapError = ImapError,
            SmtpStatus = SmtpStatus,
            ImapStatus = ImapStatus,
            FolderVersion = FolderVersion,
            Status = Status
        };
    }
}
