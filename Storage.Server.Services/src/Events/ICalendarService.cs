using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using System.Collections.Generic;

namespace Storage.Server.Services.Events;
/// <summary>
/// Сервис календарей
/// </summary>
public interface ICalendarService
{
    /// <summary>
    /// Поделиться календарём
    /// </summary>
    /// <param name="request">запрос на шаринг</param>
    void ShareEntity(ShareEntityRequest request);
    /// <summary>
    /// Looks a calendar up by its uid instead of its numeric id.
    /// </summary>
    Calendar Get(string uid);
    /// <summary>
    /// Получить календари доступные пользователю
    /// </summary>
    /// <param name="user">user</param>
    /// <returns>коллекция календарей, доступных пользователю</returns>
    Dictionary<long, Calendar> GetAvailableCalendars(User user);

    /// <summary>
    /// Создание или сохранение календаря
    /// </summary>
    /// <param name="calendar">calendar</param>
    /// <param name="user">текущий пользователь</param>
    /// <returns></returns>
    Calendar Save(Calendar calendar, User user, ISessionContext context);
    /// <summary>
    /// Удалить календарь по его Id
    /// </summary>
    /// <param name="id">id</param>
    /// <param name="user">user</param>
    void DeleteCalendar(long id, User user);
    /// <summary>
    /// Очистить календарь (удалить валидные события)
    /// </summary>
    /// <param name="calendar">календарь</param>
    /// <param name="user">user</param>
    void Clear(Calendar calendar, User user);
    /// <summary>
    /// Returns the user's calendars as models.
    /// </summary>
    List<CalendarModel> GetCalendars(User user);
    /// <summary>
    /// Creates the user's main calendar, "Мои события".
    /// </summary>
    Calendar AddMainCalendar(User currentUser, ISessionContext context);
    /// <summary>
    /// Есть ли доступ к календарю
    /// </summary>
    /// <param name="calendarId">id календаря</param>
    /// <param name="user">user</param>
    /// <param name="accessType">Тип доступа</param>
    bool HasRightsCalendar(long calendarId, User user, AccessType accessType);
    /// <summary>
    /// Есть ли доступ к календарю
    /// </summary>
    /// <param name="calendar">календарь</param>
    /// <param name="user">user</param>
    /// <param name="accessType">Тип доступа</param>
    /// <param name="dbContext">Подключение к базе данных</param>
    bool HasRightsCalendar(Calendar calendar, User user, AccessType accessType, ISessionContext dbContext);
    /// <summary>
    /// Applies a single view period to all of the user's calendars.
    /// </summary>
    void UpdateAllCalendarsViewPeriod(User user, CalendarViewPeriod viewPeriod);
    List<CalendarTimeZone> GetTimeZones();

    /// <summary>
    /// Получает конкретный предпочитаемый часовой пояса пользователя: пользователь может
    /// изменить часовой пояс только для одного ранее выбранного, в случае неудачи - выбрасывается исключение
    /// </summary>
    /// <param name="id">Идентификатор часового пояса пользователя</param>
    /// <returns>Часоввый пояс</returns>
    CalendarTimeZone GetTimeZonesById(long id);

    /// <summary>
    ///     Возвращает значение идентификатора часового пояса UTC
    /// </summary>
    /// <remarks>
    ///     Используется для графика работы AI агента, временной пояс хранится в целочисленном представлении и не меняется со временем
    /// </remarks>
    CalendarTimeZone GetUtcTimeZone();

    /// <summary>
    /// Возвращает календарь пользователя "Мои события"
    /// </summary>
    ///
    /// <remarks>
    /// Метод позволяет получить календарь пользователя "Мои события" по идентификатору пользователя и контексту сессии.
    /// Возвращает объект календаря, если календарь найдена, иначе возвращает значение <c>null</c>.
    /// </remarks>
    Calendar GetMain(User user, ISessionContext dbContext);
    /// <summary>
    /// Загружает список календарей по их идентификаторам.
    /// </summary>
    List<Calendar> GetByIds(IEnumerable<long> ids);
    /// <summary>
    /// Returns the user's access level for this calendar.
    /// </summary>
    AccessType GetAccessType(Calendar calendar, User user);
}
