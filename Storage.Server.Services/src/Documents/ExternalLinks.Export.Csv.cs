/*
 * Builds a semicolon-separated export of external link statistics: a file name stamped with the
 * current local time, and one text row per item whose fields follow the Header column order. Only
 * the entity name is escaped; the other fields are dates, flags or enums turned into text.
 */
using Storage.Server.Contracts.Entities.ExternalLinks.Models;

namespace Storage.Server.Services.Documents;

/// <summary>
///     Формирование CSV со статистикой внешних ссылок
/// </summary>
internal static class ExternalLinksCsvBuilder
{
    /// <summary>
    ///     Заголовок для CSV файла.
    /// </summary>
    internal const string Header =
        "ID;UID;Имя объекта;Тип объекта;Дата создания;Дата истечения;" +
        "Статус срока;Дата последнего обращения;Включена;Доступность;" +
        "Хранилище (корневая папка)";

    internal static string BuildFileName()
    {
        return $"Внешние_ссылки_{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}" + ".csv";
    }

    internal static string BuildRow(ExternalLinkStatisticsItem item)
    {
        const string delimiter = ";";

        // One slot per Header column, eleven in all, so the field count must change together with
        // Header.
        var fields = new object[11];
        fields[0] = item.Id;
        fields[1] = item.Uid;
        fields[2] = EscapeValue(item.EntityName);
        fields[3] = item.EntityType.ToString();
        fields[4] = item.Timestamp.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // A missing expiration date leaves null here, which string.Join writes as an empty field.
        fields[5] = item.ExpirationDate?.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        fields[6] = item.IsExpired ? "Истёкшая" : "Активная";
        fields[7] = item.LastAccessDate?.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        fields[8] = item.IsEnabled ? "Да" : "Нет";
        fields[9] = item.IsPublicAccess ? "Всем" : "Авторизованным";
        fields[10] = item.RootFolderType?.ToString();

        return string.Join(delimiter, fields);
    }

    /// <summary>
    /// Null or empty gives an empty field. Otherwise the value is quoted only when needed, with
    /// inner quotes doubled; for example, a"b;c becomes "a""b;c".
    /// </summary>
    private static string EscapeValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (!NeedsEscaping(value))
        {
            return value;
        }

        const string quote = "\"";
        const string doubleQuote = "\"\"";

        var escaped = value.Replace(quote, doubleQuote, StringComparison.Ordinal);

        return $"{quote}{escaped}{quote}";
    }

    /// <summary>
    /// Checks for the row delimiter, a quote or a line feed.
    /// </summary>
    private static bool NeedsEscaping(string value)
    {
        return value.Contains(';', StringComparison.Ordinal) ||
               value.Contains('\"', StringComparison.Ordinal) ||
               value.Contains('\n', StringComparison.Ordinal);
    }
}
