/*
 * Pairs a link record string with a CheckDomainStatus value.
 */
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Controllers.Controllers.Entities;

public class LinkDomainInfo
{
    public string LinkRecord { get; set; }

    public CheckDomainStatus Status { get; set; }
}
