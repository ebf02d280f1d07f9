namespace Storage.Server.Contracts.Entities.Email
{
    /// <summary>
    /// All is 0, so an unset field means matching across every field.
    /// </summary>
    public enum EmailField
    {
        All = 0,
        From = 1,
        To = 2,
        Subject = 3,
        Body = 4,
        Cc = 5,
        Bcc = 6,
        Size = 7,
        FolderId = 8,
        OwnerId = 9,
        OwnerFast = 10
    }

    /// <summary>
    /// All is 16 and sits outside the 0..3 range of single actions.
    /// </summary>
    public enum EmailFilterAction
    {
        Move = 0,
        Remove = 1,
        AutoReply = 2,
        SentCopy = 3,
        /// <summary> A copy sent to any address of the filter's copy list (004 EmailService.CountersAndFilters); the next free single action </summary>
        AnyoneSent = 4,
        All = 16
    }

    /// <summary>
    /// NotEqual is 0. The other conditions are separate powers of two.
    /// </summary>
    public enum EmailFilterCondition
    {
        NotEqual = 0,
        Equal = 1,
        ForAllTrue = 2,
        NotContainsAddressBook = 4,
        ContainsAddressBook = 8,
        IsEmpty = 16
    }

    /// <summary>
    /// None is 0. Several of the later values describe stages of folder removal.
    /// </summary>
    public enum EmailFolderStatus
    {
        None = 0,
        Expanded = 1,
        Deleted = 2,
        PendingDeleting = 3,
        MovingMessages = 4,
        AwaitingImapDeletion = 5,
        AwaitingLocalDeletion = 6,
        /// <summary>Deleting, waiting its turn. The code gives no value: the next free one, 7.</summary>
        DeletingPending = 7,
        /// <summary>Deleting, being processed. The code gives no value: the next free one, 8.</summary>
        DeletingProcessing = 8,
        /// <summary>Deleting failed. The code gives no value: the next free one, 9.</summary>
        DeletingFailed = 9,
        /// <summary> Names of another version (004 Tasks/EmailDeleteFolderTask): a folder in normal use; the same as None </summary>
        Normal = None,
        /// <summary> Marked for deletion by the user; the same as PendingDeleting </summary>
        Deleting = PendingDeleting,
        /// <summary> Its messages are being moved to Trash; the same as MovingMessages </summary>
        Moving = MovingMessages,
        /// <summary> Emptied, waiting for deletion on the IMAP server; the same as AwaitingImapDeletion </summary>
        MovingToArchive = AwaitingImapDeletion,
        /// <summary> Deleted on the IMAP server, waiting for the local deletion; the same as AwaitingLocalDeletion </summary>
        Archived = AwaitingLocalDeletion
    }

    /// <summary>
    /// Positive values are powers of two, and 64 is unassigned. Negative values are namespace
    /// roots. The enum is not marked [Flags].
    /// </summary>
    public enum EmailFolderType
    {
        PersonalNamespace = -1,
        SharedNamespace = -2,
        OtherNamespace = -3,
        Inbox = 1,
        Outbox = 2,
        Sent = 4,
        Draft = 8,
        Junk = 16,
        Spam = 32,
        Trash = 128,
        Important = 256,
        Archive = 512,
        Default = 1024,
        Templates = 2048,
        Snoozed = 4096,
        Errors = 8192,
        Scheduled = 16384,
        /// <summary> A folder the user made, with no special use; 64, the unassigned power of two (004 EmailFolderExt, EmailFolderService) </summary>
        Custom = 64,
        /// <summary> The same as Custom (EmailFolderService) </summary>
        UserFolder = Custom,
        /// <summary> Local hidden folder for spoofed messages; the next free power of two (EmailFolderService) </summary>
        Spoofing = 32768,
        /// <summary> Names of another version (004 Emails): the same as Draft </summary>
        Drafts = Draft,
        /// <summary> The same as Sent </summary>
        Outgoing = Sent,
        /// <summary> The same as Templates </summary>
        Template = Templates,
        /// <summary> The same as Scheduled </summary>
        Sheduled = Scheduled,
        /// <summary> The same as Scheduled </summary>
        ScheduledToSend = Scheduled,
        /// <summary> Names of another version (004 EmailService pieces): the same as Trash </summary>
        Deleted = Trash,
        /// <summary> The same as Sent </summary>
        SendItems = Sent,
        /// <summary> Messages waiting to be sent; the same as Outbox </summary>
        Send = Outbox,
        /// <summary> Messages that failed to be sent; the same as Errors </summary>
        Unprocessed = Errors,
        /// <summary> Pinned messages, left out of the search of all folders; the next free power of two (004 EmailService) </summary>
        Pinned = 65536,
        /// <summary> Corporate folder, left out of the search of all folders; the next free power of two (004 EmailService) </summary>
        Corporation = 131072,
        /// <summary> Reviews folder, where no auto-reply is sent; the next free power of two (004 EmailService.CountersAndFilters) </summary>
        Reviews = 262144,
        /// <summary> Auto-archived messages, no filter target; the next free power of two (004 EmailService.JunkAndBlockedSenders) </summary>
        AutoArchived = 524288,
        /// <summary> Type not known; 0, which no other member takes (004 EmailFetchService: never synced) </summary>
        Unknown = 0,
        /// <summary> A folder the user removed, kept locally; the next free power of two (004 EmailFetchService: never synced) </summary>
        RemovedByUser = 1048576,
        /// <summary> Local folder of new mail; the next free power of two (004 EmailFetchService: never synced) </summary>
        NewMail = 2097152
    }

    /// <summary>
    /// Plain is 0 and is therefore the default login type.
    /// </summary>
    public enum EmailLoginType
    {
        Plain = 0,
        Login = 1,
        ANONYMOUS = 2,
        NTLM = 3,
        XOAUTH2 = 4,
        /// <summary> The server takes the mailbox without login and password (no AUTHENTICATE); the next free value (004 ImapServiceProvider) </summary>
        EmailWithoutLoginAndPassword = 5
    }

    /// <summary>
    /// Negative values are IMAP failures and Success is 1.
    /// </summary>
    public enum EmailMessageImapStatus
    {
        None = 0,
        Success = 1,
        ImapConnectFail = -1,
        ImapFolderFail = -2,
        ImapSaveFail = -3,
        /// <summary> Names of another version (004 Tasks/EmailSendingVisitor): saved; the same as Success </summary>
        OK = Success,
        /// <summary> No usable IMAP connection; the same as ImapConnectFail </summary>
        ERROR = ImapConnectFail,
        /// <summary> The Sent copy was not saved; the same as ImapSaveFail </summary>
        ANY_ERROR = ImapSaveFail
    }

    /// <summary>
    /// None is 0, meaning sending has not started.
    /// </summary>
    public enum EmailMessageSendState
    {
        None = 0,
        Sending = 1,
        Success = 2,
        Failed = 3,
        /// <summary> The same as Failed </summary>
        Failure = Failed,
        /// <summary> Marked for removal by Clean; the next free number after Failed </summary>
        Deleting = 4,
        /// <summary>
        /// Sending put off after an SMTP error: the item waits to be sent again, as None
        /// (the send queue claims items whose status is None).
        /// </summary>
        Postpone = None,
        /// <summary> Name of another version (004 EmailMessageOutboxService): the same as Sending </summary>
        Processing = Sending,
        /// <summary> Names of another version (004 Tasks/EmailSendingVisitor): a claimed send in progress; the same as Sending </summary>
        NEW_SENDING = Sending,
        /// <summary> Back in the queue to be sent again; the same as None (the send queue claims items whose status is None) </summary>
        SENDING = None,
        /// <summary> The same as Success </summary>
        COMPLETED = Success
    }

    /// <summary>
    /// Negative values are SMTP failures and Success is 1.
    /// </summary>
    public enum EmailMessageSmtpStatus
    {
        None = 0,
        Success = 1,
        SmtpConnectFail = -1,
        SmtpSendFail = -2,
        UnknownError = -3,
        /// <summary> Sending put off (a reminder that waits for its time); a new value that collides with nothing (004 Tasks/EmailSendTask) </summary>
        Postponed = 2,
        /// <summary> Name of another version (004 EmailMessageOutboxService): the same as Success </summary>
        Delivered = Success,
        /// <summary> Names of another version (004 Tasks/EmailSendingVisitor): delivered; the same as Success </summary>
        OK = Success,
        /// <summary> No usable SMTP connection; the same as SmtpConnectFail </summary>
        ERROR = SmtpConnectFail,
        /// <summary> The server refused this message; the same as SmtpSendFail </summary>
        MESSAGE_ERROR = SmtpSendFail,
        /// <summary> Any other sending failure; the same as UnknownError </summary>
        ANY_ERROR = UnknownError
    }

    /// <summary>
    /// The reply statuses use a separate range, 103 to 105, apart from 0 to 5.
    /// </summary>
    public enum InviteItemStatus
    {
        None = 0,
        New = 1,
        Outdated = 2,
        Updated = 3,
        Cancelled = 4,
        CounterAccepted = 5,
        ReplyAccepted = 103,
        ReplyDeclined = 104,
        ReplyTentative = 105
    }
}
