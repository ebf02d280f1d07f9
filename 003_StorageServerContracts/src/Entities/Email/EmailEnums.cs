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
        DeletingFailed = 9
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
        Scheduled = 16384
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
        XOAUTH2 = 4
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
        ImapSaveFail = -3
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
        Postpone = None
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
        UnknownError = -3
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
