/*
 * Holds the culture and the two templates used to format email date ranges: one for a range within
 * a single day and one for a range across days.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using System.Globalization;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailDateFormat
{
    public const string SameDayKey = "Email.DateRange.SameDay";
    public const string MultiDayKey = "Email.DateRange.MultiDay";

    private const string SameDayDefault = "{0} с {1} до {2}";
    private const string MultiDayDefault = "с {0} до {1}";

    /// <summary>
    /// A null culture falls back to ru-RU, and blank templates fall back to the built-in defaults.
    /// The same-day default takes three format arguments and the multi-day default takes two.
    /// </summary>
    public EmailDateFormat(CultureInfo culture, string? sameDayTemplate, string? multiDayTemplate)
    {
        Culture = culture ?? CultureInfo.GetCultureInfo("ru-RU");
        SameDayTemplate = string.IsNullOrWhiteSpace(sameDayTemplate) ? SameDayDefault : sameDayTemplate;
        MultiDayTemplate = string.IsNullOrWhiteSpace(multiDayTemplate) ? MultiDayDefault : multiDayTemplate;
    }

    public CultureInfo Culture { get; }
    public string SameDayTemplate { get; }
    public string MultiDayTemplate { get; }
    
    /// <summary>
    /// A null settings service gives null templates, so the constructor's defaults apply.
    /// </summary>
    public static EmailDateFormat Create(IMessageSettingsService messageSettingsService, string culture) =>
        new(culture.TryGetUserCultureInfo(),
            messageSettingsService?.GetByKey(SameDayKey, culture),
            messageSettingsService?.GetByKey(MultiDayKey, culture));
}
