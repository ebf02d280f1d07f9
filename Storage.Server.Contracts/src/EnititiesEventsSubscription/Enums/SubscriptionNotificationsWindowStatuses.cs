namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

/// <summary>
/// Статус окна обработки уведомлений по подписке.
/// </summary>
public enum SubscriptionNotificationsWindowStatuses
{
    /// <summary>
    /// Unknown is 0, so a default value is neither Open nor InProgress.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Окно обработки открыто, обработка ещё не начиналась.
    /// </summary>
    Open = 1,

    /// <summary>
    /// Окно обработки закрыто, процесс обработки идёт прямо сейчас.
    /// </summary>
    InProgress = 2
}
