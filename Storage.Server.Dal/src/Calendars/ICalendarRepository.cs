/*
 * Declares calendar storage: reads by id, uid, id list, user or user ids, the main calendar for a
 * user, saving, status and activation changes for id lists, time zone lookups, per-user settings,
 * and bulk view period updates.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Calendars;

public interface ICalendarRepository
{
    void ChangeCustomer(int customerId, long userId);
    void Updated(long id, ISessionContext context = null);
    void UpdateUid(long id, string uid);
    /// <summary>
    /// Takes the acting User alongside the ids, as Activate does.
    /// </summary>
    void UpdateStatus(List<long> ids, User user, CalendarStatus status);
    void Delete(long id);
    Contracts.Entities.Calendar.Calendar Get(long id, ISessionContext context = null);
    Contracts.Entities.Calendar.Calendar Get(string uid, ISessionContext context = null);
    /// <summary>
    /// GetMain, unlike the other single-calendar Get overloads, requires an ISessionContext, while
    /// those default it to null.
    /// </summary>
    Contracts.Entities.Calendar.Calendar GetMain(User user, ISessionContext context);
    List<Contracts.Entities.Calendar.Calendar> Get(List<long> ids, ISessionContext context = null);
    List<Contracts.Entities.Calendar.Calendar> Get(User user);
    List<Contracts.Entities.Calendar.Calendar> GetByUserIds(List<long> userIds);
    void Activate(List<long> ids, User user);
    Contracts.Entities.Calendar.Calendar Save(Contracts.Entities.Calendar.Calendar calendar, ISessionContext context);
    List<CalendarTimeZone> GetTimeZones();
    CalendarTimeZone GetTimeZonesById(long id);
    CalendarTimeZone GetTimeZoneByName(string name);
    CalendarSettings GetSettings(long id, User user);
    void UpdateAllViewPeriods(long userId, int viewType);
}
