#nullable enable

using System;
using System.Text.RegularExpressions;
using System.Globalization;
using HtmlToOpenXml;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Утилиты для работы с почтовыми письмами.
/// </summary>
public static class EmailTools
{
	/// <summary>
	/// Нормализует текстовое тело письма: превращает escape-последовательности в реальные символы.
	/// </summary>
	/// <param name="value">Исходное значение.</param>
	/// <returns>Нормализованный текст либо исходное значение, если разэкранирование невозможно.</returns>
	public static string? NormalizePlainText(string? value)
	{
		// Null and empty values are returned unchanged.
		if (string.IsNullOrEmpty(value))
			return value;

		try
		{
			// Regex.Unescape throws on malformed escapes. The fallback then replaces only the
			// common sequences. Replacing \r\n before \n keeps CRLF pairs intact.
			return Regex.Unescape(value);
		}
		catch
		{
			return value
				.Replace("\\r\\n", "\r\n")
				.Replace("\\n", "\n")
				.Replace("\\t", "\t")
				.Replace("\\\"", "\"")
				.Replace("\\\\", "\\");
		}
	}

	/// <summary>
	/// Форматирует строку, возвращая исходный шаблон при ошибке форматирования.
	/// </summary>
	/// <param name="template">Шаблон строки.</param>
	/// <param name="args">Аргументы форматирования.</param>
	/// <returns>Отформатированная строка.</returns>
    public static string FormatSafe(string template, params object?[] args)
    {
        try
        {
            // Any format error, such as a placeholder index beyond args, returns the raw template
            // instead of throwing.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch
        {
            return template;
        }
    }

	/// <summary>
	/// Formats calendar date and time range using the supplied email format settings.
	/// </summary>
	/// <param name="startDate">Start date.</param>
	/// <param name="endDate">End date.</param>
	/// <param name="isAllDay">Indicates whether the range is all-day.</param>
	/// <param name="dateFormat">Localized and configurable date formatting settings.</param>
	/// <param name="userTimeZone">Explicit user time zone used for formatting the supplied instants.</param>
	/// <returns>Localized formatted date and time range.</returns>
    public static string FormatEmailDateRange(
        DateTime startDate,
        DateTime endDate,
        bool isAllDay,
        EmailDateFormat? dateFormat,
        CalendarTimeZone? userTimeZone)
    {
        // A null format is replaced by default settings.
        dateFormat ??= new EmailDateFormat(null, null, null);
        var culture = dateFormat.Culture;

        if (isAllDay)
        {
            var start = startDate.Date;
            // The end date is treated as exclusive. Example: a 10th–12th range shows 10th to 11th.
            // An end on or before the start day is kept as is.
            var end = endDate.Date > start ? endDate.Date.AddDays(-1) : endDate.Date;

            return start == end
                ? start.ToString("dd MMMM yyyy", culture)
                : start.ToString("dd MMMM yyyy", culture) + " - " + end.ToString("dd MMMM yyyy", culture);
        }

        // The offset is added to the supplied instants, so they are expected to be UTC. With no
        // time zone the times are shown unshifted.
        var offsetMinutes = userTimeZone?.UtcOffsetMinutes ?? 0;
        var startLocal = startDate.AddMinutes(offsetMinutes);
        var endLocal = endDate.AddMinutes(offsetMinutes);

        // Same-day ranges fill SameDayTemplate with {0}=date, {1}=start time and {2}=end time.
        // Other ranges fill MultiDayTemplate with two full date-times. Both days are compared
        // after the offset shift.
        return AppendEmailTimeZone(
            startLocal.Date == endLocal.Date
            ? string.Format(
                culture,
                dateFormat.SameDayTemplate,
                startLocal.ToString("dd MMMM yyyy", culture),
                startLocal.ToString("HH:mm", culture),
                endLocal.ToString("HH:mm", culture))
            : string.Format(
                culture,
                dateFormat.MultiDayTemplate,
                startLocal.ToString("dd MMMM yyyy HH:mm", culture),
                endLocal.ToString("dd MMMM yyyy HH:mm", culture)),
            userTimeZone);
    }

    /// <summary>
    /// Appends human-readable email time zone information to a formatted date range.
    /// </summary>
    /// <param name="formattedValue">Formatted email date range.</param>
    /// <param name="userTimeZone">Display time zone metadata.</param>
    /// <returns>Formatted date range with time zone suffix when required.</returns>
    private static string AppendEmailTimeZone(string formattedValue, CalendarTimeZone? userTimeZone)
    {
        // No suffix is added for a missing zone or a zero offset, which matches the unshifted
        // times above.
        if (userTimeZone is null || userTimeZone.UtcOffsetMinutes == 0)
            return formattedValue;

        var gmtOffset = userTimeZone.UtcOffset;
        return string.IsNullOrWhiteSpace(userTimeZone.Name)
            ? $"{formattedValue} (GMT{gmtOffset})"
            : $"{formattedValue} ({userTimeZone.Name}, GMT{gmtOffset})";
    }
}
