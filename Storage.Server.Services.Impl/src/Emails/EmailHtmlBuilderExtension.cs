/*
 * Fills placeholders in an HTML email template held in a StringBuilder. A parameter value is
 * either substituted and its block left visible, or the block is hidden with an inline
 * display:none style. The date helper shifts start and end by separate minute offsets, formats
 * them in the given culture (ru-RU when none is passed) and appends an offset label;
 * ReplaceDateRange puts that string in place of a template token.
 */
using System.Globalization;
using System.Text;

namespace Storage.Server.Services.Impl.Emails
{
    public static class EmailHtmlBuilderExtension
    {
        /// <summary>
        /// Заменяет данные в шаблоне на параметры, которые переданы для отображения
        /// </summary>
        public static StringBuilder ReplaceWithHideFromParams(this StringBuilder htmlBuilder, string tmpName,
            string paramName, string dispalayName, IEnumerable<KeyValuePair<string, string>> parameters, out bool exists)
        {
            ArgumentNullException.ThrowIfNull(htmlBuilder);

            // Only the first pair with a matching key is used; a missing key yields a default pair
            // with a null Value, so missing and empty values both take the hiding branch.
            var pair = parameters.FirstOrDefault(x => x.Key == paramName);
            if (!string.IsNullOrEmpty(pair.Value))
            {
                htmlBuilder.Replace(tmpName, pair.Value);
                htmlBuilder.Replace(dispalayName, string.Empty);
                exists = true;
            }
            else
            {
                // The display token becomes an inline style attribute that hides the element
                // carrying it; the value token is left untouched here.
                htmlBuilder.Replace(dispalayName, "style=\"display: none\"");
                exists = false;
            }

            return htmlBuilder;
        }

        /// <summary>
        /// Заменяет даты начала и окончания в шаблоне на значения с учётом временной зоны
        /// </summary>
        public static StringBuilder ReplaceDateRange(this StringBuilder htmlBuilder, string tmpName, DateTime startDate,
            DateTime endDate, long timeZoneOffset, long timeZoneOffsetEnd, bool isAllDay, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(htmlBuilder);

            string dateTimeNewValue = GetDateTimeWithTimezone(startDate, endDate, timeZoneOffset, timeZoneOffsetEnd,
                isAllDay, culture);
            htmlBuilder.Replace(tmpName, dateTimeNewValue);
            return htmlBuilder;
        }

        public static string GetDateTimeWithTimezone(this DateTime startDate, DateTime endDate,
            long timeZoneOffset, long timeZoneOffsetEnd, bool isAllDay, CultureInfo culture = null)
        {
            if (culture == null)
            {
                culture = CultureInfo.CreateSpecificCulture("ru-RU");
            }

            // Offsets are in minutes and applied separately, so start and end may use different
            // zones; e.g. offset 180 turns 09:00 into 12:00.
            var startDateWithOffset = startDate.AddMinutes(timeZoneOffset);
            var endDateWithOffset = endDate.AddMinutes(timeZoneOffsetEnd);
            string dateTimeDescription;

            if (isAllDay)
            {
                var startDateOnly = startDateWithOffset.Date;
                // All-day ends are treated as exclusive: day D 00:00 to day D+1 00:00 becomes D to
                // D, so a single date is printed.
                var endDateOnly = endDateWithOffset.Date > startDateOnly ? endDateWithOffset.Date.AddDays(-1) : endDateWithOffset.Date;
                dateTimeDescription = startDateOnly == endDateOnly
                    ? startDateOnly.ToString("dd MMM yyyy", culture)
                    : $"{startDateOnly.ToString("dd MMM yyyy", culture)} - {endDateOnly.ToString("dd MMM yyyy", culture)}";
            }
            else
            {
                // On the same calendar day the date is printed once with both times; otherwise two
                // full date-times are joined.
                dateTimeDescription = startDateWithOffset.Date == endDateWithOffset.Date
                    ? $"{startDateWithOffset.ToString("dd MMM yyyy", culture)}, {startDateWithOffset:HH:mm} - {endDateWithOffset:HH:mm}"
                    : startDateWithOffset.ToString("dd MMM yyyy, HH:mm", culture) + " - " +
                      endDateWithOffset.ToString("dd MMM yyyy, HH:mm", culture);
            }

            // The label uses only the start offset; e.g. -330 gives 5 hours 30 minutes and
            // "(UTC-05:30)".
            var offsetAbs = Math.Abs(timeZoneOffset);
            var offsetHours = offsetAbs / 60;
            var offsetMinutes = offsetAbs % 60;
            var timeZoneName = timeZoneOffset < 0 ? "-" : "+";

            return $"{dateTimeDescription} (UTC{timeZoneName}{offsetHours:00}:{offsetMinutes:00})";
        }
    }
}
