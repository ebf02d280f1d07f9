using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// How to reach one IMAP mailbox: server, port, credentials, login method and connection
/// security.
/// </summary>
public sealed class ImapMailboxConnection
{
    public string Email { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string Server { get; set; }
    public int Port { get; set; }
    public EmailLoginType LoginType { get; set; }

    /// <summary>
    /// Connection security as MailKit's SecureSocketOptions number.
    /// </summary>
    public int ConnectionSecurity { get; set; }

    /// <summary>
    /// Accept a certificate that does not validate (self-signed servers).
    /// </summary>
    public bool AllowInvalidCertificates { get; set; }
}
