/*
 * EmailDomainJson holds a list of EmailDomainRecord entries. Each entry pairs a DnsRecord and its
 * DnsRecordType with a name, a value, an optional priority and a success flag.
 */
using DevGroup.CardDav.Data;

namespace Storage.Server.Dal.Emails
{
    public class EmailDomainJson
    {
        public List<EmailDomainRecord> Records { get; set; }
    }

    public sealed class EmailDomainRecord
    {
        public bool IsSuccess { get; set; }
        public DnsRecord Record { get; set; }
        public DnsRecordType Type { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int? Priority { get; set; }
    }
}
