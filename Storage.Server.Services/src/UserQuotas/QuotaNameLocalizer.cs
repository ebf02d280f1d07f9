using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.UserQuotas;

/// <summary>
/// Локализация имен квот
/// </summary>
public static class QuotaNameLocalizer
{
    /// <summary>
    /// Словарь переводов для квот
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _translations = new()
    {
        // Базовая квота
        ["Базовая квота"] = new()
        {
            [CultureConst.Ru] = "Базовая квота",
            [CultureConst.En] = "Basic quota",
            [CultureConst.Th] = "โควตาพื้นฐาน"
        }
    };

    /// <summary>
    /// Локализовать имя квоты
    /// </summary>
    /// <param name="name">Оригинальное имя</param>
    /// <param name="culture">Культура</param>
    /// <returns>Переведенное имя или оригинальное, если перевод не найден</returns>
    public static string Localize(string name, string culture)
    {
        // An empty name or culture is returned as is.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(culture))
        {
            return name;
        }

        // Only names present as keys are translated; any other name is returned unchanged.
        if (_translations.TryGetValue(name, out var translations)
            && translations.TrySelectByCulture(culture, out var translatedName))
        {
            return translatedName;
        }

        return name;
    }

    /// <summary>
    /// Имя квоты по умолчанию
    /// </summary>
    public const string DefaultQuotaName = "Базовая квота";
}
