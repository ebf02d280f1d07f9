using Newtonsoft.Json;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Models;
using Storage.Server.Common;
using Storage.Server.Common.Helpers;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// Уведомление пользователя
/// </summary>
public abstract class UserNotificationModel
{
    /// <summary>
    /// Заполнить модель уведомления
    /// </summary>
    /// <param name="info">Информация об уведомлении</param>
    /// <param name="users">Пользователи</param>
    /// <param name="messageSettingsService">Сервис настроек</param>
    public abstract void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService);

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Ссылка на картинку с аватаром пользователя, инициировавшего это уведомление
    /// </summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Наименование пользователя
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Дата отправки
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Источник события
    /// </summary>
    public virtual NotificationSource Source { get; set; }

    /// <summary>
    /// Тип уведомления
    /// </summary>
    public virtual UserNotificationType NotificationType { get; set; }

    /// <summary>
    /// Данные уведомления для конкретного типа
    /// </summary>
    public object? Payload { get; set; }

    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Состояние
    /// </summary>
    public NotificationState State { get; set; }

    /// <summary>
    /// The JSON is parsed before any field is set, so a parse failure throws and leaves the model
    /// unchanged. A null info.Json makes the deserializer throw. A JSON "null" literal gives a
    /// default T, and the payload selector then gets null and will likely throw on member access.
    /// By that point the common fields are already filled.
    /// </summary>
    internal void FillInternal<T>(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService, Func<T, object> payload)
    {
        var json = JsonConvert.DeserializeObject<T>(info.Json);

        // The common fields are set before the payload is built. The payload selector may capture
        // info or the settings service, but it must not read the model itself.
        FillNotificationModel(this, info, users, messageSettingsService);

        Payload = payload(json);
    }

    internal static void FillNotificationModel(UserNotificationModel model, UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        model.Date = info.Date;
        model.Id = info.Id;
        model.State = info.State;
        model.UserId = info.SourceUserId;

        // -1 marks a notification that has no sending user. Name and ImageUrl then stay unset,
        // while UserId is still stored as -1.
        if (info.SourceUserId != -1L)
        {
            User? user = null;

            if (info.SourceUserId != null)
            {
                // A null id or an id missing from the dictionary leaves user null. Name then falls
                // back to the name stored in the notification.
                users.TryGetValue(info.SourceUserId.Value, out user);
            }

            model.Name = user?.Name ?? info.SourceUserName;

            // The avatar link is built only when the user was found and has an avatar. Because
            // user is non-null here, SourceUserId is non-null too, so the .Value below cannot
            // throw.
            if (user?.HasAvatar == true)
            {
                // The site URL comes from settings and defaults to an empty string. With no
                // setting, the helper gets an empty base.
                model.ImageUrl = UrlsHelper.GetAvatarUrl(
                    info.SourceUserId.Value,
                    messageSettingsService.GetDefault(MessageKeys.SiteUrl, "", (string)null),
                    string.Empty);
            }
        }
    }
}
