using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Модель напоминания по событию </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserEventNotificationModel
{
    /// <summary> Идентификатор напоминания </summary>
    public long Id { get; set; }

    /// <summary> Режим работы с напоминанием </summary>
    public UserEventNotificationType Type { get; set; }

    /// <summary> Измерение интервала напоминания </summary>
    public UserEventNotificationIntervalType IntervalType { get; set; }

    /// <summary> Количество единиц измерения интервала в интервале до начала события, когда необходимо будет напомнить </summary>
    public int IntervalCount { get; set; }

    /// <summary> Время напоминания </summary>
    public DateTime? NotificationTime { get; set; }

    /// <summary> Интервал до начала события для уведомления о событиях, которые длятся целый день </summary>
    public TimeSpan? AllDayInterval { get; set; }

    /// <summary> Источник обновления </summary>
    public UserEventNotificationSource Source { get; set; }

    /// <summary> Порядок напоминаний </summary>
    public int Order { get; set; }

    /// <summary> Переводит в <see cref="UserEventNotification"/> </summary>
    /// <returns> Экземпляр объекта</returns>
    public UserEventNotification ToUserEventNotification()
    {
        // NotificationTime is not copied: the entity gets no notify time from this model, so a
        // value set on the model is lost in the conversion.
        return new UserEventNotification
        {
            Id = Id,
            Type = Type,
            IntervalType = IntervalType,
            IntervalCount = IntervalCount,
            AllDayInterval = AllDayInterval,
            Source = Source,
            Order = Order
        };
    }

    /// <summary> Проверяет что <see cref="UserEventNotificationModel"/> указывает на одну и туже настройку напоминания с <see cref="UserEventNotification"/> </summary>
    /// <param name="notification"> Проверяемое напоминание <see cref="UserEventNotification"/> </param>
    /// <returns> Результат проверки </returns>
    /// <exception cref="ArgumentNullException">Параметр <paramref name="notification"/> не может быть пустым.</exception>
    public bool IsSameAs(UserEventNotification notification)
    {
        // A null argument throws instead of returning false, so callers must check for null before
        // comparing.
        ArgumentNullException.ThrowIfNull(notification);

        // NotificationTime is left out, so two settings that differ only in their computed time
        // still count as the same; this matches Equals and GetHashCode.
        return Id == notification.Id
               && Type == notification.Type
               && IntervalType == notification.IntervalType
               && IntervalCount == notification.IntervalCount
               && AllDayInterval == notification.AllDayInterval
               && Source == notification.Source
               && Order == notification.Order;
    }

    /// <summary> Проверяет что <see cref="UserEventNotificationModel"/> указывает на одну и туже настройку напоминания с текущим </summary>
    /// <param name="other"> Проверяемое напоминание <see cref="UserEventNotificationModel"/> </param>
    /// <returns> Результат проверки </returns>
    /// <exception cref="ArgumentNullException">Параметр <paramref name="other"/> не может быть пустым.</exception>
    public bool IsSameAs(UserEventNotificationModel other)
    {
        // Unlike the overload for the entity, this one also compares NotificationTime, so the two
        // overloads can disagree on the same pair of values.
        ArgumentNullException.ThrowIfNull(other);

        return Id == other.Id &&
               Type == other.Type &&
               IntervalType == other.IntervalType &&
               IntervalCount == other.IntervalCount &&
               NotificationTime == other.NotificationTime &&
               AllDayInterval == other.AllDayInterval &&
               Order == other.Order &&
               Source == other.Source;
    }

    /// <summary> Применяет значения к объекту <see cref="UserEventNotification"/></summary>
    /// <param name="notification"> Объект для применения значений</param>
    /// <exception cref="ArgumentNullException">Параметр <paramref name="notification"/> не может быть пустым.</exception>
    public void ApplyTo(UserEventNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // The same fields as ToUserEventNotification are written, and NotificationTime again stays
        // untouched, so an existing notify time on the entity survives the update.
        notification.Id = Id;
        notification.Type = Type;
        notification.IntervalType = IntervalType;
        notification.IntervalCount = IntervalCount;
        notification.AllDayInterval = AllDayInterval;
        notification.Source = Source;
        notification.Order = Order;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
                => HashCode.Combine(Id, Type, IntervalType, IntervalCount, AllDayInterval, Source, Order);

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => Equals(obj as UserEventNotificationModel);

    /// <summary> Сравнивает с другим напоминанием </summary>
    /// <param name="other"> Сравниваемое напоминание </param>
    /// <returns> Результат сравнения </returns>
    public bool Equals(UserEventNotificationModel? other)
    {
        // Equals leaves out NotificationTime to stay consistent with GetHashCode; adding a field
        // to one of them means adding it to the other, or hashed sets will misbehave.
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Id == other.Id
               && Type == other.Type
               && IntervalType == other.IntervalType
               && IntervalCount == other.IntervalCount
               && AllDayInterval == other.AllDayInterval
               && Source == other.Source
               && Order == other.Order;
    }
}
