using DevGroup.iCalendar.Components;
using Storage.Server.Contracts.Events;
using Storage.Server.Services.Events;

namespace Storage.Server.Services.Events;

/// <summary>
/// Сессия преобразования событий Dav календаря в события стоража
/// </summary>
public interface IEventDavMappingSession
{
    /// <summary>
    /// Выполнить преобразования из объектов, расчитанных для Dav календаря в объекты для стоража
    /// </summary>
    EventDetail MapEvent(EventDav dav);

    /// <summary>
    /// Builds one master event from a whole group of Dav events.
    /// </summary>
    EventDetail MapMasterEvent(EventDavGroup group);
}
