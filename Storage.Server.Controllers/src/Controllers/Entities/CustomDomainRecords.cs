/*
 * Groups a domain with its id, its customer and server ids, and its list of DomainRecord entries.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Controllers.Controllers.Entities;

public class CustomDomainRecords
{
    public long Id { get; set; }

    public string Domain { get; set; }

    public int CustomerId { get; set; }

    public int ServerId { get; set; }

    public List<DomainRecord> Records { get; set; }
}
