// Stand-in for DevGroup.iCalendar (not served by any registry): reads iCalendar text into CalendarDav objects (via Ical.Net).
using Ical.Net;

namespace DevGroup.iCalendar.Serialization;

/// <summary>
/// Parses every VCALENDAR of a text; the parsing is done by Ical.Net. Malformed text throws.
/// </summary>
public static class Serializer
{
    public static List<CalendarDav> Deserialize(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return CalendarCollection.Load(reader).Select(IcalNetMapper.FromIcal).ToList();
    }

    public static List<CalendarDav> Deserialize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var reader = new StringReader(text);
        return Deserialize(reader);
    }

    public static string Serialize(CalendarDav calendar) => new CalendarSerializer().SerializeToString(calendar);
}
