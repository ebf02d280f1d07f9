/*
 * One DNS record row: the IsSussess flag, the DnsRecord and its DnsRecordType, plus a name, value
 * and priority that are nullable.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Controllers.Controllers.Entities;

public class DomainRecord
{
    public bool IsSussess { get; set; }

    public DnsRecord Record { get; set; }

    public DnsRecordType Type { get; set; }

    public string? Name { get; set; }

    public string? Value { get; set; }

    public int? Priority { get; set; }
}
