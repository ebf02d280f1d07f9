/*
 * Holds the state of one email sending session for a user email and customer: its SMTP and IMAP
 * connections, the opened Drafts and Sent folders, and the folder ids it works with. The
 * connections, folders and ids are set by other code after construction. The session can be handed
 * back to the pool that created it through Release, or torn down through Dispose or Close.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using MailKit;

namespace Storage.Server.Services.Impl.Emails.Sending;

public sealed class EmailSendingSession : IDisposable
{
    private readonly EmailSendingSessionPool _pool;

    public EmailSendingSession(EmailSendingSessionPool pool, long userEmailId, int customerId, string key, UserEmail userEmail, DateTime createdAt)
    {
        _pool = pool;

        CreatedAt = createdAt;
        UserEmailId = userEmailId;
        CustomerId = customerId;
        Key = key;
        // Without a user email the holder stays null, so readers of UserEmailHolder must check for
        // null.
        UserEmailHolder = userEmail == null ? null : new UserEmailStatusHolder(userEmail);
    }

    public DateTime CreatedAt { get; }

    public long UserEmailId { get; }

    public int CustomerId { get; }

    public string Key { get; }

    public UserEmailStatusHolder UserEmailHolder { get; }

    public string ServerKey { get; set; }

    public bool SmtpReady { get; set; }

    public bool ImapReady { get; set; } 

    public EmailSaslMechanism Sasl { get; set; }

    public ISmtpConnection Smtp { get; set; }

    public IImapConnection Imap { get; set; }

    public IMailFolder Drafts { get; set; }

    public IMailFolder Sent { get; set; }

    public EmailMessageImapStatus ErrorMessageStatus { get; set; }

    public List<EmailFolder> EmailFolders { get; set; }

    public long SentFolderId { get; set; }

    public long SheduledFolderId { get; set; }

    public long OutboxFolderId { get; set; }

    public void Dispose()
    {
        Close();
    }

    public void Close()
    {
        // Folders are closed before the connections they belong to; the finally block still
        // disposes both connections if a folder close throws.
        try
        {
            // Passing true makes MailKit expunge messages flagged as deleted when the folder
            // closes.
            Drafts?.Close(true);
            Sent?.Close(true);
        }
        finally
        {
            Imap?.Dispose();
            Smtp?.Dispose();
        }
    }

    /// <summary>
    /// Hands the session back to the pool without closing it; only Close or Dispose tears down the
    /// connections.
    /// </summary>
    public void Release()
    {
        _pool.Release(this);
    }
}
