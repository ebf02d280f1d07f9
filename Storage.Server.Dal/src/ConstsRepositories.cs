namespace Storage.Server.Dal;

/// <summary>
/// Общие константы репозитория
/// </summary>
public static class ConstsRepositories
{
    /// <summary>
    /// Строка подключения от сервера хранения
    /// </summary>
    public readonly static string StorageServerConnection = "R7StorageServer";

    /// <summary>
    /// Строка подключения от GeoNames
    /// </summary>
    public readonly static string GeoNamesConnection = "GeoNames";

    /// <summary>
    /// Строка подключения пользовательских действий
    /// </summary>
    public readonly static string StorageServerUserActions = "R7StorageServerUserActions";

    /// <summary>
    /// Строка подключения к R7Pages
    /// </summary>
    public readonly static string PagesConnection = "Pages";

    /// <summary>
    /// Возвращает подстроку текста
    /// </summary>
    /// <param name="text">Исходный текст</param>
    /// <param name="count">Количество символов</param>
    /// <returns>Подстрока</returns>
    public static string GetSubstring(this string text, int count = 250)
    {
        // Null and empty text both map to an empty string, so callers never receive null back from
        // this method.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The count is capped at the text length so Substring never throws for short text, e.g. a
        // 10-character text with the default 250 returns all 10 characters. A negative count still
        // throws.
        var length = System.Math.Min(text.Length, count);

        return text.Substring(0, length);
    }
}
