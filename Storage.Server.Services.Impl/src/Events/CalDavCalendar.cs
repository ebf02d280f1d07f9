/*
 * Wraps a stored calendar for the CalDAV server interface by copying its Uid and Name once in the
 * constructor. Later changes to either object do not reach the other.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Contracts.Entities.Calendar;


namespace Storage.Server.Services.Impl.Events;

public sealed class CalDavCalendar : ICalDavCalendar
{
    private readonly Calendar _calendar;

    public CalDavCalendar(Calendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        _calendar = calendar;
        Uid = calendar.Uid;
        Name = calendar.Name;        
    }
    
    public string Uid { get; set; }
    
    public string Name { get; set; }
}
