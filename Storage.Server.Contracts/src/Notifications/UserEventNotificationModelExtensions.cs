using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Методы расширения для <see cref="UserEventNotificationModel"/>  </summary>
public static class UserEventNotificationModelExtensions
{
    /// <summary> Создаёт <see cref="UserEventNotificationModel"/> на основе <paramref name="notification "/> </summary>
    /// <param name="notification">Сущность на основе которой нужно создать модель</param>
    /// <returns> <see cref="UserEventNotificationModel"/> </returns>
    [SuppressMessage(
        "Maintainability",
        "CA1062:Validate arguments of public methods",
        Justification = "Method must be removed in the future")]
    public static UserEventNotificationModel ToModel(this UserEventNotification notification)
    {
        // The suppression attribute is kept even though the argument is now checked; a null entity
        // throws here instead of failing on the first property read.
        ArgumentNullException.ThrowIfNull(notification);

        // NotifyAt is read into NotificationTime, while ToUserEventNotification and ApplyTo never
        // write it back, so a round trip through the model does not carry the time.
        return new UserEventNotificationModel
        {
            Id = notification.Id,
            Type = notification.Type,
            IntervalType = notification.IntervalType,
            IntervalCount = notification.IntervalCount,
            AllDayInterval = notification.AllDayInterval,
            NotificationTime = notification.NotifyAt,
            Source = notification.Source,
            Order = notification.Order
        };
    }
}
