/*
 * Provides the CalDAV server's settings: a fixed route prefix and a calendar URL. The URL is read
 * once, in the constructor, from the message settings service, which is given a default value to
 * fall back on.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Common;


namespace Storage.Server.Services.Impl.Events;

public sealed class CalDavSettings : ICalDavSettings
{
    public CalDavSettings(IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);

        RoutePrefix = "api/v1/caldav";
        Url = messageSettingsService.GetDefault(MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault);
    }

    public string Url { get; }
    
    public string RoutePrefix { get; }
}
