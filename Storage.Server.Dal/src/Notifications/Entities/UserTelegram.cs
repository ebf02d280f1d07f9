/*
 * Links a user to a Telegram chat id, with link time and an enabled flag.
 */
namespace Storage.Server.Dal.Notifications.Entities;

public sealed class UserTelegram
{
    public long UserId { get; set; }
    public long ChatId { get; set; }
    public DateTime LinkedAt { get; set; }
    public bool IsEnabled { get; set; }
}
