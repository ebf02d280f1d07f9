/*
 * Associates a domain string with the id and name of its server.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class DomainShortInfo
{
    public long ServerId { get; set; }

    public string ServerName { get; set; }

    public string Domain { get; set; }
}
