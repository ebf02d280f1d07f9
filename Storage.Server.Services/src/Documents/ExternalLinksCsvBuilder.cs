/*
 * Produces the pieces of a semicolon-separated CSV export of external-link statistics: a file
 * name, one text row per statistics item, and the localized words and header those rows use.
 * ExternalLinksCsvTexts.Create resolves every localized string once for a culture, and the
 * resulting object is then passed to BuildFileName and to BuildRow for each item. The builder
 * itself holds no state, so rows can be built in any order after the texts exist. The file name
 * joins the localized prefix to the local current time, formatted as day.month.year and 24-hour
 * time, and ends in ".csv".
 */
using System.Globalization;

using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;

namespace Storage.Server.Services.Documents;

/// <summary>
/// CSV-формирователь отчёта по внешним ссылкам. Чистые утилиты без I/O и внешних зависимостей.
/// </summary>
internal static class ExternalLinksCsvBuilder
{
    /// <summary>
    /// Имя CSV-файла, сгенерированное по префиксу и текущему времени.
    /// </summary>
    internal static string BuildFileName(ExternalLinksCsvTexts texts)
        => texts.FileNamePrefix + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + ".csv";

    /// <summary>
    /// Формирует одну строку CSV из элемента статистики с локализованными статусными словами.
    /// </summary>
    internal static string BuildRow(ExternalLinkStatisticsItem item, ExternalLinksCsvTexts texts)
    {
        // The separator must match the semicolons in the localized Header text. Only EntityName is
        // passed through the escaper, which receives the separator as a character; the other
        // values are joined as they are.
        const string sep = ";";
        // The row has eleven fields, in the same order as the eleven header columns. Null values
        // from the nullable dates or RootFolderType become empty fields under string.Join, so a
        // missing value leaves an empty cell instead of shifting later columns.
        return string.Join(sep,
            item.Id,
            item.Uid,
            CsvValueEscaper.Escape(item.EntityName, sep[0]),
            item.EntityType,
            item.Timestamp.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            item.ExpirationDate?.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            item.IsExpired ? texts.Expired : texts.Active,
            item.LastAccessDate?.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            item.IsEnabled ? texts.Yes : texts.No,
            item.IsPublicAccess ? texts.Public : texts.Authorized,
            item.RootFolderType?.ToString()
        );
    }
}

/// <summary>
/// Локализованные тексты отчёта по внешним ссылкам.
/// </summary>
internal sealed class ExternalLinksCsvTexts
{
    /// <summary>Строка заголовка CSV.</summary>
    public string Header { get; private init; } = null!;

    /// <summary>Префикс имени файла.</summary>
    public string FileNamePrefix { get; private init; } = null!;

    /// <summary>Слово "Истёкшая".</summary>
    public string Expired { get; private init; } = null!;

    /// <summary>Слово "Активная".</summary>
    public string Active { get; private init; } = null!;

    /// <summary>Слово "Да".</summary>
    public string Yes { get; private init; } = null!;

    /// <summary>Слово "Нет".</summary>
    public string No { get; private init; } = null!;

    /// <summary>Слово "Всем".</summary>
    public string Public { get; private init; } = null!;

    /// <summary>Слово "Авторизованным".</summary>
    public string Authorized { get; private init; } = null!;

    /// <summary>
    /// Создаёт набор локализованных текстов указанной культуры.
    /// </summary>
    public static ExternalLinksCsvTexts Create(Storage.Server.Common.IMessageSettingsService messageSettingsService, string culture)
    {
        // Captures the service and culture so each lookup below needs only a key plus its Russian
        // and English default texts.
        string Get(string key, string ru, string en)
            => messageSettingsService.GetLocalized(key, culture, ru, en);

        // The private init setters are filled only here. Each key's defaults give the header and
        // words in both languages.
        return new ExternalLinksCsvTexts
        {
            Header = Get(
                "ExternalLinks.Export.Header",
                "ID;UID;Имя объекта;Тип объекта;Дата создания;Дата истечения;Статус срока;Дата последнего обращения;Включена;Доступность;Хранилище (корневая папка)",
                "ID;UID;Object name;Object type;Created;Expires;Expiration status;Last access;Enabled;Availability;Storage (root folder)"),
            FileNamePrefix = Get("ExternalLinks.Export.FileName", "Внешние_ссылки_", "External_links_"),
            Expired = Get("ExternalLinks.Export.Expired", "Истёкшая", "Expired"),
            Active = Get("ExternalLinks.Export.Active", "Активная", "Active"),
            Yes = Get("ExternalLinks.Export.Yes", "Да", "Yes"),
            No = Get("ExternalLinks.Export.No", "Нет", "No"),
            Public = Get("ExternalLinks.Export.Public", "Всем", "Everyone"),
            Authorized = Get("ExternalLinks.Export.Authorized", "Авторизованным", "Authorized users"),
        };
    }
}
