/*
 * Fills placeholders in an email HTML template held in a StringBuilder. One helper substitutes a
 * named parameter's value, or hides the related element when that value is missing. Another
 * inserts an event date range followed by a UTC offset. ReplaceDateRange hands all formatting to
 * GetDateTimeWithTimezone, which can also be called directly as an extension on the start
 * DateTime. The replacements change the builder in place and return it so calls can be chained.
 */
using System.Globalization;
using System.Text;
using Storage.Server.Common.Consts;

namespace Storage.Server.Services.Impl.Emails;

public static class EmailHtmlBuilderExtension
{
    public static StringBuilder ReplaceWithHideFromParams(this StringBuilder htmlBuilder,
        string tmpName, string paramName, string dispalayName, IEnumerable<KeyValuePair<string, string>> parameters,
        out bool exists)
    {
        ArgumentNullException.ThrowIfNull(htmlBuilder, nameof(htmlBuilder));
        // A missing key yields a default pair whose Value is null, so absent and empty parameters
        // both take the hide branch.
        var val = parameters.FirstOrDefault(x => x.Key == paramName);
        if (!string.IsNullOrEmpty(val.Value))
        {
            htmlBuilder.Replace(tmpName, val.Value);
            // Every occurrence is replaced; clearing the display marker leaves the element
            // visible.
            htmlBuilder.Replace(dispalayName, string.Empty);
            exists = true;
        }
        else
        {
            // With no value, tmpName stays in the text and the marker becomes an inline style that
            // hides the element.
            htmlBuilder.Replace(dispalayName, "style=\"display: none\"");
            exists = false;
        }

        return htmlBuilder;
    }

    public static StringBuilder ReplaceDateRange(this StringBuilder htmlBuilder, string tmpName,
        DateTime startDate, DateTime endDate,
        long timeZoneOffset, long timeZoneOffsetEnd,
        bool isAllDay, CultureInfo culture = null)
    {
        ArgumentNullException.ThrowIfNull(htmlBuilder, nameof(htmlBuilder));
        htmlBuilder.Replace(tmpName, GetDateTimeWithTimezone(startDate, endDate, timeZoneOffset, timeZoneOffsetEnd, isAllDay, culture));
        return htmlBuilder;
    }

    public static string GetDateTimeWithTimezone(this DateTime startDate, DateTime endDate,
        long timeZoneOffset, long timeZoneOffsetEnd,
        bool isAllDay, CultureInfo culture = null)
    {
        // A null culture falls back to CultureConst.DefaultCulture, and month names follow that
        // culture.
        culture ??= CultureInfo.CreateSpecificCulture(CultureConst.DefaultCulture);

        // Offsets are minutes added to the stored values, and start and end each get their own
        // offset.
        var startLocal = startDate.AddMinutes(timeZoneOffset);
        var endLocal = endDate.AddMinutes(timeZoneOffsetEnd);

        string dateTimeRange;
        if (isAllDay)
        {
            var startDay = startDate.Date;
            // An all-day end is treated as exclusive, and these dates are taken before any offset.
            // An end later than the start day moves back one day, so a start on day D with an end
            // at midnight of D+1 prints only D.
            var endDay = endDate.Date > startDay ? endDate.Date.AddDays(-1) : endDate.Date;
            dateTimeRange = startDay == endDay
                ? startDay.ToString("dd MMM yyyy", culture)
                : startDay.ToString("dd MMM yyyy", culture) + " - " + endDay.ToString("dd MMM yyyy", culture);
        }
        else if (startLocal.Date == endLocal.Date)
        {
            dateTimeRange =
                $"{startLocal.ToString("dd MMM yyyy", culture)}, {startLocal.ToString("HH:mm", culture)} - {endLocal.ToString("HH:mm", culture)}";
        }
        else
        {
            dateTimeRange = startLocal.ToString("dd MMM yyyy, HH:mm", culture) + " - " + endLocal.ToString("dd MMM yyyy, HH:mm", culture);
        }

        // Only the start offset appears in the suffix. For example, -330 gives abs 330, hours 5,
        // minutes 30 and sign "-", so the text ends in (UTC-05:30).
        var absMinutes = Math.Abs(timeZoneOffset);
        var hours = absMinutes / 60;
        var minutes = absMinutes % 60;
        var sign = timeZoneOffset < 0 ? "-" : "+";
        var tzOffset = $"{sign}{hours:00}:{minutes:00}";

        return $"{dateTimeRange} (UTC{tzOffset})";
    }
}
