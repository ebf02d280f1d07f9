using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Описание события для действия создания события
/// </summary>
public class AddEventUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Добавленное событие
    /// </summary>
    public EventDetail Event { get; set; }
}
