using System.Collections.Generic;
using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Telegram chats linked to users.
/// </summary>
public interface IUserTelegramRepository
{
    List<UserTelegram> GetAll();

    void Save(UserTelegram item);

    void SetEnabled(long userId, bool isEnabled);
}
