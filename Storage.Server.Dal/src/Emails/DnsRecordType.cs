/*
 * DNS record types MX and TXT, with None as zero.
 */
namespace Storage.Server.Dal.Emails
{
    public enum DnsRecordType
    {
        None = 0,
        MX = 1,
        TXT = 2
    }
}
