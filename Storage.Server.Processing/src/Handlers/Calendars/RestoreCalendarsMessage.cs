/*
 * Message object that carries two calendar ids, FromCalendarId and ToCalendarId.
 */
namespace Storage.Server.Processing.Handlers.Calendars
{
    public sealed class RestoreCalendarsMessage
    {
        public long FromCalendarId { get; set; }
        public long ToCalendarId { get; set; }
    }
}
