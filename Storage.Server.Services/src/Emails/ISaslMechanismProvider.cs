/*
 * Resolves SASL mechanisms and login strings for a mailbox.
 */
using MailKit.Security;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Сервис для работы с аутентификацией на сервере
    /// </summary>
    public interface ISaslMechanismProvider
    {
        /// <summary>
        /// The type argument picks which protocol's mechanisms are wanted.
        /// </summary>
        EmailSaslMechanism GetSaslMechanisms(UserEmail email, EmailSaslMechanismType type);
        string GetEmailLogin(EmailLoginType loginType, UserEmail email);
        /// <summary>
        /// Unlike GetEmailLogin, this works from the login type alone, with no mailbox.
        /// </summary>
        string GetLoginPlain(EmailLoginType loginType);
    }
}
