/*
 * Helpers for outgoing email text. NormalizePlainText turns escaped sequences back into real
 * control characters. FormatSafe fills a template without throwing. FormatEmailDateRange renders
 * an event's date range in the user's offset. The two text helpers fall back to a best-effort
 * result instead of failing. The date helper shifts both dates first, then picks an all-day,
 * same-day or multi-day layout; only timed ranges go on to AppendEmailTimeZone for a zone suffix.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Services.Impl.Emails;

public static class EmailTools
{
    /// <summary>
    /// Преобразует строку, в которой какие-либо символы закодированы по тем или иным правилам,
    /// в читаемый по этим правилам вид.
    /// Например, строка, в которой осмысленный текст содержит преобразованные в
    /// последовательность переносы строки, ее преобразует в строку только с переносами строк.
    /// В случае возникновения исключения заменяет только основные экранированные последовательности.
    /// </summary>
    /// <param name="value">Читаемая строка.</param>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    public static string? NormalizePlainText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // В некоторых шаблонах плоский текст теряет реальные переносы и вместо них хранит экранированную строку вида "\\r\\n".
        // Такой формат недопустим ни в письме, ни в описании задачи: клиент показывает системные символы вместо абзацев.
        try
        {
            // Regex.Unescape expands every escape it recognises and throws on one it does not,
            // such as a trailing lone backslash; that throw sends the value to the manual
            // replacements below.
            return Regex.Unescape(value);
        }
        catch
        {
            // "\r\n" must be replaced before "\n", because lone "\r" has no replacement of its
            // own: in the reverse order it would stay as literal text in front of the new line
            // break.
            return value
                    .Replace(@"\r\n", "\r\n")
                    .Replace(@"\n", "\n")
                    .Replace(@"\t", "\t")
                    .Replace("\\\"", "\"")
                    .Replace(@"\\", @"\");
        }
    }

    public static string FormatSafe(
        string template,
        params object?[] args)
    {
        // An unbalanced brace or an index beyond the args length makes string.Format throw, and
        // the template then comes back unchanged with its placeholders still in it.
        try
        {
            return string.Format(
                    CultureInfo.InvariantCulture,
                    template,
                    args);
        }
        catch
        {
            // Если в строке нет плейсхолдеров или они мешают, — fallback: выводим как есть
            return template;
        }
    }

    public static string FormatEmailDateRange(
            DateTime startDate,
            DateTime endDate,
            bool isAllDay,
            CultureInfo? culture = null,
            CalendarTimeZone? userTimeZone = null)
    {
        // With no culture given, month names in the "dd MMMM yyyy" patterns below come out in
        // Russian.
        culture ??= CultureInfo.CreateSpecificCulture("ru-RU");

        // Both dates are treated as UTC and moved by the zone's offset. For example, an offset of
        // 180 turns 09:00 into 12:00. With no zone they are used unchanged.
        var timeZoneOffsetMinutes = userTimeZone?.UtcOffsetMinutes ?? 0;
        var localStart = startDate.AddMinutes(timeZoneOffsetMinutes);
        var localEnd = endDate.AddMinutes(timeZoneOffsetMinutes);

        if (isAllDay)
        {
            var start = localStart.Date;
            // An all-day end is exclusive. An event from midnight to the next midnight gets end =
            // start and shows one date. An end on or before the start date is kept as it is.
            var end = localEnd.Date > start ? localEnd.Date.AddDays(-1) : localEnd.Date;

            // All-day results return here without a time-zone suffix, because only timed ranges
            // reach AppendEmailTimeZone.
            if (start != end)
            {
                return $"{start.ToString("dd MMMM yyyy", culture)} - {end.ToString("dd MMMM yyyy", culture)}";
            }

            return start.ToString("dd MMMM yyyy", culture);
        }

        var isSameDay = localStart.Date == localEnd.Date;

        // The same local day gives the date once plus two times. Otherwise both full date-times
        // are printed.
        var formattedValue = isSameDay
                ? $"{localStart.ToString("dd MMMM yyyy", culture)} с {localStart:HH:mm} до {localEnd:HH:mm}"
                : "с " + localStart.ToString("dd MMMM yyyy HH:mm", culture) +
                " до " + localEnd.ToString("dd MMMM yyyy HH:mm", culture);

        return AppendEmailTimeZone(formattedValue, userTimeZone);
    }

    private static string AppendEmailTimeZone(
            string formattedValue,
            CalendarTimeZone? userTimeZone)
    {
        // No zone or a zero offset adds nothing, matching the unshifted times above.
        if (userTimeZone == null || userTimeZone.UtcOffsetMinutes == 0)
        {
            return formattedValue;
        }

        // A zone without a name still gets its offset, as " (GMT" + UtcOffset + ")".
        if (string.IsNullOrWhiteSpace(userTimeZone.Name))
        {
            return formattedValue + " (GMT" + userTimeZone.UtcOffset + ")";
        }

        return $"{formattedValue} ({userTimeZone.Name}, GMT{userTimeZone.UtcOffset})";
    }
}
