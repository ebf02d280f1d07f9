using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Contracts.Events;

/// <summary>
/// Общий объект, описывающий внешний контрпредложения как организации(почта) так и участника собрания(чат)
/// </summary>
public class EventCounterShort
{
    /// <summary>
    /// Контакт обладателя контрпредложения
    /// (При необходимости расширения до полноценного профиля
    /// - можно расширить данные без перемен строения объекта для совместимости
    /// или создания новых сервисов
    /// для контакта это критерий обратной связи)
    /// </summary>
    public long GuestContactId { get; set; }

    /// <summary>
    /// Собственное представление времени
    /// </summary>
    public DateTime ProposedStart { get; set; }

    /// <summary>
    /// Собственное представление времени
    /// </summary>
    public DateTime ProposedEnd { get; set; }

    /// <summary>
    /// Собственное описание
    /// </summary>
    public string Comment { get; set; }
}
