/*
 * Event search calendar scope: ActiveCalendars is 0 and SelectedCalendars follows as 1.
 */
namespace Storage.Server.Services.Events.Entities
{
    public enum EventSearchCalendarScope
    {
        ActiveCalendars = 0,
        SelectedCalendars,
    }
}
