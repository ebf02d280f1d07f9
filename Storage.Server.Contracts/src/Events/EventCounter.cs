using System.ComponentModel.DataAnnotations;

namespace Storage.Server.Contracts.Events;

/// <summary>
/// Общий объект, описывающий внешний контрпредложения как организации(почта) так и участника собрания(чат)
/// </summary>
public sealed class EventCounter
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Событие к которому создан контр предложения
    /// </summary>
    public long EventId { get; set; }

    /// <summary>
    /// Контакт обладателя контрпредложения
    /// (При необходимости расширения до полноценного профиля
    /// - можно расширить данные без перемен строения объекта для совместимости
    /// или создания новых сервисов
    /// для контакта это критерий обратной связи)
    /// </summary>
    public long GuestContactId { get; set; }

    /// <summary>
    /// В случае собрания  может быть Id чата
    /// </summary>
    public long? MessageId { get; set; }

    /// <summary>
    /// В случае письма - ID Email для расстановки билетов
    /// </summary>
    public long? EventEmailInviteId { get; set; }
    
    /// <summary>
    /// Отсроченный тип события.
    /// Для каждого типа события может быть только один контрпредложение 
    /// </summary>
    public EventSourceType SourceType { get; set; }

    /// <summary>
    /// Текущий статус запроса
    /// </summary>
    public EventCounterStatus Status { get; set; }

    /// <summary>
    /// Собственное представление времени
    /// </summary>
    public DateTime ProposedStartDate { get; set; }

    /// <summary>
    /// Собственное представление времени
    /// </summary>
    public DateTime ProposedEndDate { get; set; }

    /// <summary>
    /// Собственное описание
    /// </summary>
    public string Comment { get; set; }

    /// <summary>
    /// Время отправки запроса
    /// </summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Контейнер для предложения от клиента
/// </summary>
public sealed class EventCounterData
{
    /// <summary>
    /// Дата и время начала встречи
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// Дата и время окончания встречи
    /// </summary>
    public DateTime? EndTime { get; set; }
}
