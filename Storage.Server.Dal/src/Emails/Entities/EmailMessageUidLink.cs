/*
 * Pairs a message Id with its Uid, both as long values.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailMessageUidLink
    {
        public long Id { get; set; }
        public long Uid { get; set; }
    }
}
