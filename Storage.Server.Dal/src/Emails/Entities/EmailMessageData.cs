/*
 * EmailMessageData is a flat message record that keeps sender, recipients and labels as plain
 * strings. MapTo turns it into the contracts EmailMessage: it parses the label string, builds one
 * EmailMessageAddress from From and the separate sender columns, derives an EventInviteStatus from
 * the integer Method together with InviteStatus, splits the recipient strings and copies the
 * remaining fields. LabelCodes reads and writes the same Labels string as a long array. MapTo only
 * reads this instance and returns a new object on every call.
 */
using System.Text.Json;
using Storage.Server.Common;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailMessageData
    {
        /// <summary>
        /// MapTo uses these separators and holds them once, so a call does not build a new array.
        /// LabelCodes passes the same two characters in a literal of its own.
        /// </summary>
        private static readonly char[] LabelSeparators = [';', ','];

        public long Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public long OwnerId { get; set; }
        public long? ParentId { get; set; }
        public long FolderId { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        /// <summary>
        /// Label codes as text, separated by commas or semicolons. Writing back through LabelCodes
        /// uses commas only, so "1;2" read and written back becomes "1,2".
        /// </summary>
        public string Labels { get; set; }
        public string From { get; set; }

        /// <summary>
        /// Отправитель письма Имя.
        /// </summary>
        public string FromName { get; set; }

        /// <summary>
        /// Отправитель письма Аккаунт.
        /// </summary>
        public string FromAddress { get; set; }
        
        /// <summary>
        /// Отображаемое имя.
        /// </summary>
        public string FromDisplayName { get; set; }
        public long? FromAccount { get; set; } // аккаунт ,с которого отправлено письмо.
        public bool HasAttachments { get; set; }
        public bool HasThreadAttachments { get; set; }
        public bool HasChildren { get; set; }
        public bool WasRead { get; set; }
        public bool Important { get; set; }
        public bool WasSent { get; set; }
        public bool WasReplied { get; set; }
        public bool IsDeleted { get; set; }
        public string ExternalId { get; set; }
        public long Uid { get; set; }
        public long Size { get; set; }
        public string MessageId { get; set; }
        public string ThreadId { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? Date { get; set; }
        public long? ReplyToId { get; set; }
        public string ReplyTo { get; set; }
        public bool IsRevoked { get; set; }
        public long Tag { get; set; }
        public InviteItemStatus InviteStatus { get; set; }
        public AttendingType AttendingType { get; set; }
        public int Method { get; set; }
        public DateTime? SendTime { get; set; }
        public PlanSendEmailType Type { get; set; }
        public EmailMessageSendState? SendStatus { get; set; }
        public string LastSmtpError { get; set; }
        public string LastImapError { get; set; }
        public EmailMessageSmtpStatus SmtpStatus { get; set; }
        public EmailMessageImapStatus ImapStatus { get; set; }
        public AutoSubmittedType AutoSubmitted { get; set; }
        public bool IsReturnReceiptTo { get; set; }
        public bool IsDispositionNotificationTo { get; set; }
        public bool MdnSent { get; set; }
        public int FolderVersion { get; set; }
        public EmailMessageStatus Status { get; set; }

        /// <summary>
        /// Parses Labels into codes, skipping empty pieces and any piece long.TryParse rejects, so
        /// "3;x;,5" yields [3, 5]. It returns null, not an empty array, when Labels is null or
        /// empty or when no piece parses, as with "x;y".
        /// </summary>
        public long[] LabelCodes
        {
            get
            {
                if (!string.IsNullOrEmpty(Labels))
                {
                    var items = Labels.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries);
                    var result = new long[items.Length];
                    int count = 0;
                    foreach (var raw in items)
                    {
                        if (long.TryParse(raw, out long labelCode))
                            result[count++] = labelCode;
                    }
                    if (count > 0)
                    {
                        // Drops the unfilled tail slots. With "3;x;5" the array of length 3
                        // shrinks to 2, so no zero from the rejected piece remains.
                        if (count < result.Length)
                            Array.Resize(ref result, count);
                        return result;
                    }
                }
                return null;
            }
            set
            {
                // Null or an empty array clears Labels to null; otherwise the codes are joined
                // with commas, so [4, 7] becomes "4,7".
                if (value == null || value.Length == 0)
                    Labels = null;
                else
                    Labels = string.Join(',', value);
            }
        }

        /// <summary>
        /// isApi changes only how the sender is built. When true, From goes through
        /// EmailMessageAddress.Parse and FromName may fill the name; when false, From is passed
        /// whole to the EmailMessageAddress constructor.
        /// </summary>
        public EmailMessage MapTo(bool isApi = false)
        {
            List<long> labelList = null;
            // A null Labels gives a null list, but a non-null string with no parsable codes, such
            // as "" or "x", gives an empty list. LabelCodes returns null in all three cases.
            if (Labels != null)
            {
                var split = Labels.Split(LabelSeparators, StringSplitOptions.RemoveEmptyEntries);
                labelList = [];
                foreach (var s in split)
                {
                    if (long.TryParse(s, out long labelCode))
                        labelList.Add(labelCode);
                }
            }
            // A null, empty or whitespace-only From yields a default-constructed address, which
            // the sender columns below can still fill.
            var fromModel = string.IsNullOrWhiteSpace(From)
                ? new EmailMessageAddress()
                : ( isApi
                    ? EmailMessageAddress.Parse(From)
                    : new EmailMessageAddress(From));

            // A non-empty FromAddress column replaces whatever address From produced; otherwise
            // the address from From is kept, trimmed. With FromAddress " b@y " the address becomes
            // "b@y" whatever From holds.
            if (!string.IsNullOrEmpty(FromAddress))
                fromModel.Address = FromAddress.Trim();
            else if (!string.IsNullOrEmpty(fromModel.Address))
                fromModel.Address = fromModel.Address.Trim();

            // Name precedence on From is FromDisplayName first, then FromName only when isApi is
            // true, else whatever From produced.
            if (!string.IsNullOrEmpty(FromDisplayName))
                fromModel.Name = FromDisplayName;
            else if (isApi && !string.IsNullOrEmpty(FromName))
                fromModel.Name = FromName;

            if (!string.IsNullOrEmpty(fromModel.Address))
                fromModel.Address = fromModel.Address.Trim();

            // Maps the integer Method, and for some methods InviteStatus, to an EventInviteStatus.
            // Method 2 gives New and 4 gives Canceled whatever InviteStatus is. Any Method outside
            // 2, 4, 6 and 8, and any status not listed under 6 or 8, leaves None.
            EventInviteStatus mathEvtStatus = EventInviteStatus.None;
            switch (Method)
            {
                case 2:
                    mathEvtStatus = EventInviteStatus.New;
                    break;
                case 4:
                    mathEvtStatus = EventInviteStatus.Canceled;
                    break;
                case 6:
                {
                    // Under Method 6 the three reply statuses map to Accepted, Declined or
                    // Tentative and Cancelled maps to Canceled, so Method 6 with ReplyDeclined
                    // gives Declined.
                    switch (InviteStatus)
                    {
                        case InviteItemStatus.ReplyAccepted:
                            mathEvtStatus = EventInviteStatus.Accepted;
                            break;
                        case InviteItemStatus.ReplyDeclined:
                            mathEvtStatus = EventInviteStatus.Declined;
                            break;
                        case InviteItemStatus.ReplyTentative:
                            mathEvtStatus = EventInviteStatus.Tentative;
                            break;
                        case InviteItemStatus.Cancelled:
                            mathEvtStatus = EventInviteStatus.Canceled;
                            break;
                    }

                    break;
                }
                case 8:
                    // Under Method 8 both New and Cancelled give Canceled, while Method 8 with
                    // ReplyAccepted stays None.
                    switch (InviteStatus)
                    {
                        case InviteItemStatus.New:
                            mathEvtStatus = EventInviteStatus.Canceled;
                            break;
                        case InviteItemStatus.Cancelled:
                            mathEvtStatus = EventInviteStatus.Canceled;
                            break;
                    }

                    break;
            }

            // To, Cc and Bcc split on semicolons only, drop empty entries and keep spaces, so
            // "a@x; ;b@y" gives ["a@x", " ", "b@y"]; a null string stays null. The output
            // FromAddress keeps the untrimmed column when it is set, while From.Address holds the
            // trimmed form. FromDisplayName falls back from FromDisplayName to FromName to
            // From.Name whatever isApi is. SendErrorText takes LastSmtpError unless it is null or
            // whitespace, else LastImapError, so an SMTP error of " " with IMAP error "denied"
            // gives "denied".
            return new EmailMessage
            {
                MessageId = MessageId,
                Bcc = Bcc?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                Cc =  Cc?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                To =  To?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                Labels = labelList,
                Body = Body,
                Subject = StringHelper.GetSubstringMax(Subject, 3000),
                Uid = Uid,
                FolderId = FolderId,
                HtmlBody = HtmlBody,
                OwnerId = OwnerId,
                HasAttachments = HasAttachments,
                Id = Id,
                WasSent = WasSent,
                ParentId = ParentId,
                IsDeleted = IsDeleted,
                WasRead = WasRead,
                Timestamp = Timestamp,
                Date = Date,
                Important = Important,
                HasChildren = HasChildren,
                From = fromModel,
                FromAccount = FromAccount,
                ThreadId = ThreadId,
                Size = Size,
                WasReplied = WasReplied,
                HasThreadAttachments = HasThreadAttachments,
                EventInviteStatus = mathEvtStatus,
                ReplyToId = ReplyToId,
                ReplyTo = ReplyTo,
                FromAddress = string.IsNullOrEmpty(FromAddress) ? fromModel.Address : FromAddress,
                FromDisplayName = !string.IsNullOrEmpty(FromDisplayName)
                    ? FromDisplayName
                    :
                    (!string.IsNullOrEmpty(FromName) ? FromName : fromModel.Name),
                // PlanSendEmailType has no None value, so every planned type keeps its send time.
                SendTime = SendTime,
                SendState = SendStatus,
                SendErrorText = !string.IsNullOrWhiteSpace(LastSmtpError) ? LastSmtpError : LastImapError,
                SmtpError = LastSmtpError,
                ImapError = LastImapError,
                SmtpStatus = SmtpStatus,
                ImapStatus = ImapStatus,
                AutoSubmitted = AutoSubmitted,
                IsReturnReceiptTo = IsReturnReceiptTo,
                IsDispositionNotificationTo = IsDispositionNotificationTo,
                MdnSent = MdnSent,
                FolderVersion = FolderVersion,
                Status = Status
            };
        }
    }
}
