using DevGroup.iCalendar;
using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Dal;

namespace Storage.Server.Services.Events;

/// <summary>
///     Служба для конвертирования данных из формата событий в формат календарных событий и обратно
/// </summary>
/// <remarks>
///     Конвертирование объётов из формата CalDav в формат внутреннего стоража пoddерживает только EventDav,
///     остальные объекты пропускаются. В случае попадания объекта с типом отличным от EventDav, выбрасывается исключение
/// </remarks>
public interface ICalDavMapperService
{
    /// <summary>
    ///     Конвертировать объект календаря cal dav в события формата стоража
    /// </summary>
    /// <param name="calendar">Объект календаря котроый содержит список объектов конвертруемых событий</param>
    /// <param name="user">Текущий пользователь от имени которого загружаются события</param>
    /// <returns>Список событий, содержащий события расписания, встрчеи и конфренции (EventDetail -> EventType)</returns>
    [System.Obsolete]
    CalDavTransformationResult CalDavToEventDetail(CalendarDav calendar, User user);

    /// <summary>
    /// Получить сессию преобразования событий Dav календаря в события стоража
    /// </summary>
    /// <param name="user">Пользователь для импорта</param>
    /// <param name="session">Родительская сессия</param>
    /// <returns>Сессия преобразования</returns>
    IEventDavMappingSession GetEventDavToDetailsMappingSession(User user, ISessionContext session);
    /// <summary>
    /// The reverse direction: converts storage events into Dav events.
    /// </summary>
    IEventDetailMappingSession GetEventDetailsMappingSession(User user, ISessionContext session);

    /// <summary>
    /// Groups Dav events so that a master event can be mapped with MapMasterEvent.
    /// </summary>
    List<EventDavGroup> GetEventsGroups(CalendarDav calendar);
    /// <summary>
    /// Maps a single Dav event into a save request for the given calendar.
    /// </summary>
    Storage.Server.Services.Events.Entities.SaveEventRequest MapEvent(DevGroup.iCalendar.Components.EventDav dav, Storage.Server.Contracts.Entities.Calendar.Calendar calendar, Storage.Server.Contracts.Models.User user);
}
