/*
 * Holds one user's settings as a single JSON string.
 */
namespace Storage.Server.Dal.Settings.Entities;

public sealed class UserSetting
{
    public long UserId { get; set; }

    public string Json { get; set; }
}
