using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Tests.Email;

/// <summary>The local mailboxes that scripts/mail-setup.sh creates, and what the mail providers need around them.</summary>
internal static class LocalMailboxes
{
    /// <summary>The first message of the local user's inbox that the query finds, waited for up to 30 s; null when none came.</summary>
    public static async Task<MimeKit.MimeMessage> WaitForMailAsync(string user, MailKit.Search.SearchQuery query)
    {
        using var imap = new MailKit.Net.Imap.ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync(user, user + "-password");
        await imap.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
        for (var i = 0; i < 60; i++)
        {
            await imap.NoOpAsync();
            var found = await imap.Inbox.SearchAsync(query);
            if (found.Count > 0)
            {
                return await imap.Inbox.GetMessageAsync(found[0]);
            }
            await Task.Delay(500);
        }
        return null;
    }

    public static UserEmail Mailbox(string user, string password, EmailLoginType loginType) => new()
    {
        Id = 1,
        Email = user + "@storage.local",
        Password = password,
        EmailServer = new EmailServer
        {
            Name = "local",
            SmtpServer = "127.0.0.1",
            SmtpPort = 25,
            SmtpLoginType = loginType,
            ImapServer = "127.0.0.1",
            ImapPort = 143,
            ImapLoginType = loginType
        }
    };
}

/// <summary>Passwords of these mailboxes are stored as they are, so decrypting gives them back.</summary>
internal sealed class StoredAsIsCrypto : ICsCryptoStorageService
{
    public string Encrypt(string value) => value;
    public string Decrypt(string value) => value;
    public string EncryptCookie(int tenant, Guid userid, string forwarded) => throw new NotSupportedException();
    public DecryptCookieResponse DecryptCookie(string cookie) => throw new NotSupportedException();
}

internal sealed class CheckedCertificates : ISecuritySettings
{
    public bool CanAccessProfile => true;
    public bool CanLikeSearch => true;
    public bool SwitchOffCheckSslCert => false;
}
