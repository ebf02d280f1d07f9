/*
 * Response wrapping the list of DomainShortInfo entries returned for domains.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class DomainsResponse
{
    public List<DomainShortInfo> Domains { get; set; }
}
