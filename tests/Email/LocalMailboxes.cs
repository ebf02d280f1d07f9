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
