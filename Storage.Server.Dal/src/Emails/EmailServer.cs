/*
 * Describes a mail server setup: IMAP, SMTP and POP hosts with ports, connection types and login
 * types, plus a customer, domains, a JSON string and an integration block.
 * EmailServerIntegrationSettings groups the SMTP, SSH and API integration settings. When no type
 * has been set, it works out its Type from which of those blocks is present.
 */
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails;

public sealed class EmailServer
{
    public string Name { get; set; }

    /// <summary>
    /// server id
    /// </summary>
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

    public EmailServerIntegrationSettings Integration;

    /// <summary>
    /// Formats as Id:1;CustomerId:2;Domains:d;Name:n and leaves out hosts, ports and Json.
    /// </summary>
    public override string ToString()
    {
        return $"Id:{Id};CustomerId:{CustomerId};Domains:{Domains};Name:{Name}";
    }
}

public sealed class EmailServerIntegrationSettings
{
    private EmailServerIntegrationType _type;

    public EmailServerIntegrationSmtp Smtp { get; set; }

    public SshEmailServerIntegrationSettings Ssh { get; set; }

    public ApiEmailServerIntegrationSettings Api { get; set; }

    public EmailServerIntegrationType Type
    {
        get
        {
            // Reading Type with no type set stores Ssh if an Ssh block exists, otherwise Api if an
            // Api block exists. If both exist, Ssh wins. Because the result is written back to
            // _type, later reads keep it even if Ssh or Api changes.
            if (_type == EmailServerIntegrationType.None && Ssh != null)
            {
                _type = EmailServerIntegrationType.Ssh;
            }

            if (_type == EmailServerIntegrationType.None && Api != null)
            {
                _type = EmailServerIntegrationType.Api;
            }

            return _type;
        }
        set { _type = value; }
    }
}

public sealed class ApiEmailServerIntegrationSettings
{
    public string Login { get; set; }
    public string Password { get; set; }
    public bool HasPassword { get; set; }
    public string Host { get; set; }
    public bool HasLdapAuth { get; set; }
}

public sealed class EmailServerIntegrationSmtp
{
    public long? EmailId { get; set; }
}
