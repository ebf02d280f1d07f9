using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Описание события для действия удаления события
/// </summary>
public sealed class DeleteEventActionJson : UserActionJsonBase
{
    /// <summary>
    /// Удаленное событие
    /// </summary>
    public Event Event { get; set; }
}
