/*
 * DNS record kinds MX, SPF and DKIM, with None as zero.
 */
namespace Storage.Server.Dal.Emails
{
    public enum DnsRecord
    {
        None = 0,
        MX = 1,
        SPF = 2,
        DKIM = 3
    }
}
