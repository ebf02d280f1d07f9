/*
 * Pairs the MailKit SASL mechanism for SMTP with the one for IMAP. Both are fixed at construction
 * and are chosen independently of each other.
 */
using MailKit.Security;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Набор параметров аутентификации SASL для различных типов почтовых серверов.
    /// </summary>
    public class EmailSaslMechanism
    {
        public EmailSaslMechanism(SaslMechanism smtpSaslMechanism,
                                     SaslMechanism imapSaslMechanism)
        {
            SmtpSaslMechanism = smtpSaslMechanism;
            ImapSaslMechanism = imapSaslMechanism;
        }

        public SaslMechanism SmtpSaslMechanism { get; }
        public SaslMechanism ImapSaslMechanism { get; }
    }
}
