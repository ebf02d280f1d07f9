/*
 * Holds one mail session's state: its identity values, fixed at construction, and the mutable
 * connection state that callers fill in, such as the SASL mechanism, SMTP and IMAP connections,
 * special folders and folder ids. Release hands the session back to its pool, while Dispose and
 * Close tear it down. The folder getters fetch special folders from Imap once and cache them, so
 * Imap must be set before they are called.
 */
using MailKit;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailSession : IDisposable {
    private readonly EmailSessionPool _pool;

    public EmailSession(
        EmailSessionPool        pool,
        long                    userEmailId,
        int                     customerId,
        string                  key,
        UserEmail?              userEmail,
        DateTime                createdAt) {
        _pool           = pool;
        CreatedAt       = createdAt;
        UserEmailId     = userEmailId;
        CustomerId      = customerId;
        Key             = key;
        // A status holder exists only when a user email was supplied; callers must handle a null
        // UserEmailHolder otherwise.
        UserEmailHolder = userEmail is null ? null : new UserEmailStatusHolder(userEmail);
    }

    public DateTime                              CreatedAt          { get; }
    public long                                  UserEmailId        { get; }
    public int                                   CustomerId         { get; }
    public string                                Key                { get; }
    public UserEmailStatusHolder?                UserEmailHolder    { get; }

    public string?                               ServerKey          { get; set; }
    public bool                                  SmtpReady          { get; set; }
    public bool                                  ImapReady          { get; set; }

    public EmailSaslMechanism?                   Sasl               { get; set; }

    public ISmtpConnection?                      Smtp               { get; set; }

    public IImapConnection?                      Imap               { get; set; }

    public IMailFolder?                          Drafts             { get; set; }

    public IMailFolder?                          Sent               { get; set; }

    public EmailMessageImapStatus                ErrorMessageStatus { get; set; }

    public List<EmailFolder>?                    EmailFolders       { get; set; }

    public long                                  SentFolderId       { get; set; }

    public long                                  SheduledFolderId   { get; set; }

    public long                                  OutboxFolderId     { get; set; }

    public void Dispose() {
        Close();
    }

    public void Close() {
        // Folders are closed before their connection is disposed, and the finally block still
        // disposes both connections if closing a folder throws.
        try {
            CloseFolder(Drafts);
            CloseFolder(Sent);
        } finally {
            ((IDisposable?)Imap)?.Dispose();
            ((IDisposable?)Smtp)?.Dispose();
        }
    }

    /// <summary>
    /// Hands the session to the pool instead of closing it here.
    /// </summary>
    public void Release() {
        _pool.Release(this);
    }

    public async Task<IMailFolder> GetSentFolderAsync(CancellationToken ct) {
        // Cached after the first lookup; later calls return the same folder without checking
        // whether it is open.
        this.Sent ??= await Imap!.GetSpecialFolderAsync(SpecialUseFolder.Sent, ct).ConfigureAwait(false);
        return this.Sent;
    }

    public async Task<IMailFolder> GetDraftsFolderForWriteAsync(CancellationToken ct) {
        Drafts ??= await Imap!.GetSpecialFolderAsync(SpecialUseFolder.Drafts, ct).ConfigureAwait(false);
        // Reopens the folder if it is closed or was opened read-only, so writes to Drafts run with
        // read-write access.
        if (Drafts is not null && (!Drafts.IsOpen || Drafts.Access != FolderAccess.ReadWrite)) {
            await Drafts.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
        }

        return Drafts!;
    }

    private static void CloseFolder(IMailFolder? folder) {
        if (folder is not null && folder.IsOpen) {
            // With expunge false, messages flagged as deleted stay on the server when the folder
            // closes.
            folder.Close(expunge: false);
        }
    }
}
