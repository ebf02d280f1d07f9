/*
 * EmailServer describes one mail server. It holds IMAP, SMTP and POP hosts with int ports and int
 * connection types, login types for SMTP and IMAP, the owning customer, Domains and Json text, and
 * the integration kind with its settings.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailServer
    {
        public string Name { get; set; }
        public long Id { get; set; }
        public string ImapServer { get; set; }
        public int ImapPort { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string PopServer { get; set; }
        public int PopPort { get; set; }
        public int PopConnectionType { get; set; }
        public EmailLoginType SmtpLoginType { get; set; }
        public int SmtpConnectionType { get; set; }
        public int ImapConnectionType { get; set; }
        public EmailLoginType ImapLoginType { get; set; }
        public int CustomerId { get; set; }
        public string Domains { get; set; }
        public string Json { get; set; }
        public EmailServerIntegrationType IntegrationType { get; set; }
        /// <summary>
        /// Integration is a public field, unlike the properties around it.
        /// </summary>
        public EmailServerIntegrationSettings Integration;

        /// <summary>
        /// Gives text such as "Id:5;CustomerId:2;Domains:a.org;Name:Main", which leaves out hosts,
        /// ports and Json.
        /// </summary>
        public override string ToString() => $"Id:{Id};CustomerId:{CustomerId};Domains:{Domains};Name:{Name}";
    }
}
