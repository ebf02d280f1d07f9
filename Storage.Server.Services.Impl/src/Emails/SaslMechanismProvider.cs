using System.Net;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// SASL mechanisms for a mailbox: the mechanism named by the server's login type, with the
/// mailbox login and its decrypted password.
/// </summary>
public sealed class SaslMechanismProvider : ISaslMechanismProvider
{
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly ILogger<SaslMechanismProvider> _logger;

    public SaslMechanismProvider(ICsCryptoStorageService cryptoStorageService, ILogger<SaslMechanismProvider> logger)
    {
        _cryptoStorageService = cryptoStorageService;
        _logger = logger;
    }

    /// <summary>
    /// Smtp gives only the SMTP mechanism, Imap only the IMAP one, All both. Null when the
    /// mailbox has no server.
    /// </summary>
    public EmailSaslMechanism GetSaslMechanisms(UserEmail email, EmailSaslMechanismType type)
    {
        ArgumentNullException.ThrowIfNull(email);
        var server = email.EmailServer;
        if (server == null)
        {
            return null;
        }

        var password = GetPassword(email);
        var smtp = type is EmailSaslMechanismType.Smtp or EmailSaslMechanismType.All
            ? CreateMechanism(server.SmtpLoginType, email, password)
            : null;
        var imap = type is EmailSaslMechanismType.Imap or EmailSaslMechanismType.All
            ? CreateMechanism(server.ImapLoginType, email, password)
            : null;

        return new EmailSaslMechanism(smtp, imap);
    }

    /// <summary>
    /// The stored login when set; for Login the local part of the address; otherwise the address.
    /// </summary>
    public string GetEmailLogin(EmailLoginType loginType, UserEmail email)
    {
        ArgumentNullException.ThrowIfNull(email);
        if (!string.IsNullOrWhiteSpace(email.Login))
        {
            return email.Login.Trim();
        }

        if (loginType == EmailLoginType.Login && !string.IsNullOrEmpty(email.Email))
        {
            return email.Email.Split('@')[0];
        }

        return email.Email;
    }

    /// <summary>The SASL mechanism name of the login type.</summary>
    public string GetLoginPlain(EmailLoginType loginType)
    {
        return loginType switch
        {
            EmailLoginType.Login => "LOGIN",
            EmailLoginType.ANONYMOUS => "ANONYMOUS",
            EmailLoginType.EmailWithoutLoginAndPassword => "ANONYMOUS",
            EmailLoginType.NTLM => "NTLM",
            EmailLoginType.XOAUTH2 => "XOAUTH2",
            _ => "PLAIN"
        };
    }

    private SaslMechanism CreateMechanism(EmailLoginType loginType, UserEmail email, string password)
    {
        var login = GetEmailLogin(loginType, email);
        return SaslMechanism.Create(GetLoginPlain(loginType), new NetworkCredential { UserName = login, Password = password });
    }

    /// <summary>The password is stored encrypted; a value that does not decrypt is used as it is.</summary>
    private string GetPassword(UserEmail email)
    {
        if (string.IsNullOrEmpty(email.Password))
        {
            return email.Password ?? string.Empty;
        }

        try
        {
            return _cryptoStorageService.Decrypt(email.Password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Password of mailbox {EmailId} does not decrypt", email.Id);
            return email.Password;
        }
    }
}
