// Stand-in for DevGroup.iCalendar (not served by any registry): the CALDAV:filter of a calendar-query REPORT (RFC 4791 9.7).
using System.Globalization;
using System.Xml.Linq;

namespace DevGroup.iCalendar.FilterDav;

/// <summary>
/// A parsed &lt;C:filter&gt;: nested component filters (VCALENDAR → VEVENT) with optional time ranges.
/// </summary>
public class FilterDav
{
    public static readonly XNamespace CalDavNs = "urn:ietf:params:xml:ns:caldav";

    public CompFilter[] Filters { get; set; } = Array.Empty<CompFilter>();

    /// <summary>Reads the comp-filter tree of a &lt;C:filter&gt; element; null gives an empty filter.</summary>
    public static FilterDav Parse(XElement? filter)
    {
        var result = new FilterDav();
        if (filter != null)
        {
            result.Filters = filter.Elements(CalDavNs + "comp-filter").Select(CompFilter.Parse).ToArray();
        }

        return result;
    }
}

/// <summary>One &lt;C:comp-filter name="VEVENT"&gt;.</summary>
public class CompFilter
{
    public string Name { get; set; }

    /// <summary>&lt;C:is-not-defined/&gt;: matches when the component is absent.</summary>
    public bool IsNotDefined { get; set; }

    public TimeRange TimeRange { get; set; }

    public CompFilter[] Filters { get; set; }

    public static CompFilter Parse(XElement element)
    {
        var result = new CompFilter
        {
            Name = (string?)element.Attribute("name"),
            IsNotDefined = element.Element(FilterDav.CalDavNs + "is-not-defined") != null,
        };

        var range = element.Element(FilterDav.CalDavNs + "time-range");
        if (range != null)
        {
            result.TimeRange = TimeRange.Parse(range);
        }

        var children = element.Elements(FilterDav.CalDavNs + "comp-filter").Select(Parse).ToArray();
        if (children.Length > 0)
        {
            result.Filters = children;
        }

        return result;
    }
}

/// <summary>&lt;C:time-range start="…Z" end="…Z"/&gt;; a missing bound is open.</summary>
public class TimeRange
{
    public DateTime Start { get; set; } = DateTime.MinValue;

    public DateTime End { get; set; } = DateTime.MaxValue;

    public static TimeRange Parse(XElement element) => new()
    {
        Start = ParseUtc((string?)element.Attribute("start")) ?? DateTime.MinValue,
        End = ParseUtc((string?)element.Attribute("end")) ?? DateTime.MaxValue,
    };

    private static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.TryParseExact(value.Trim(), new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;
    }
}
