/*
 * The Smtp integration settings hold only an optional EmailId, which is null when unset.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailServerIntegrationSmtp
    {
        public long? EmailId { get; set; }
    }
}
