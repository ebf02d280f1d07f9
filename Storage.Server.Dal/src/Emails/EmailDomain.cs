/*
 * EmailDomain stores a domain with its customer and server ids and Json text, and
 * EmailDomainExtended adds an EmailDomainJson object alongside that text.
 */
namespace Storage.Server.Dal.Emails
{
    public class EmailDomain
    {
        public long Id { get; set; }
        public string Domain { get; set; }
        public int CustomerId { get; set; }
        public int ServerId { get; set; }
        public string Json { get; set; }
    }

    public sealed class EmailDomainExtended : EmailDomain
    {
        public EmailDomainJson JsonObject { get; set; }
    }
}
