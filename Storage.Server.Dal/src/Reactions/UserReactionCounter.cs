using Storage.Server.Contracts;

namespace Storage.Server.Dal.Reactions;

/// <summary>
/// Информация о реакциях пользователя на сообщение. Содержит агрегированное значение реакций по типу на сообщение  
/// </summary>
public sealed class UserReactionCounter
{
    /// <summary>
    /// Кол-во реакций данного типа на сообщение
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Тип реакции на сообщение
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Id сущности, к которой привязаны реакции
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип сущности, к которой привязаны реакции
    /// </summary>
    public EntityTypes EntityType { get; set; }
}
