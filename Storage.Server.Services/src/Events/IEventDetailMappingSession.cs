using DevGroup.iCalendar.Components;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events;

/// <summary>
/// Сессия преобразования событий стоража в события Dav календаря
/// </summary>
public interface IEventDetailMappingSession
{
    /// <summary>
    /// Выполнить преобразования из объектов стоража в объекты для Dav календаря
    /// </summary>
    EventDav Map(EventDetail detail);
}
