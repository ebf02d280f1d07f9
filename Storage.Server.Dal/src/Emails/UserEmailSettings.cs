/*
 * Ties a JSON settings string to a user and a user email id.
 */
namespace Storage.Server.Dal.Emails;

public sealed class UserEmailSettings
{
    public long Id { get; set; }

    public string Json { get; set; }

    public long UserId { get; set; }

    public long UserEmailId { get; set; }
}
