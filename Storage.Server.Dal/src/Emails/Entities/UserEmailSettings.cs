/*
 * A settings row with Json text, keyed by UserId and UserEmailId.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class UserEmailSettings
    {
        public long Id { get; set; }
        public string Json { get; set; }
        public long UserId { get; set; }
        public long UserEmailId { get; set; }
    }
}
