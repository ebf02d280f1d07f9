// Stand-in for DevGroup.iCalendar (not served by any registry): writes a CalendarDav as iCalendar text (via Ical.Net).
using System.Text;
using IcalSerializer = Ical.Net.Serialization.CalendarSerializer;

namespace DevGroup.iCalendar.Serialization;

/// <summary>
/// Writes RFC 5545 text (CRLF line ends, folded lines); the writing is done by Ical.Net.
/// </summary>
public class CalendarSerializer
{
    public string SerializeToString(CalendarDav calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        return new IcalSerializer().SerializeToString(IcalNetMapper.ToIcal(calendar));
    }

    public void Serialize(TextWriter writer, CalendarDav calendar)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Write(SerializeToString(calendar));
        writer.Flush();
    }

    /// <summary>Writes UTF-8 without a byte order mark.</summary>
    public void Serialize(Stream stream, CalendarDav calendar)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var bytes = new UTF8Encoding(false).GetBytes(SerializeToString(calendar));
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }
}
