using System.Globalization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.Helpers;

public static class CultureExtensions
{
    private static readonly char[] CultureSeparators = ['-', '_'];

    /// <summary>
    /// Сопоставление коротких кодов культур конкретным культурам.
    /// </summary>
    private static readonly Dictionary<string, string> SpecificCultures = new()
    {
        [CultureConst.Ru] = CultureConst.RuRu,
        [CultureConst.En] = CultureConst.EnUs,
        [CultureConst.Th] = CultureConst.ThTh,
    };

    /// <summary>
    /// Возвращает культуру пользователя: короткие коды сопоставляются конкретным культурам,
    /// неизвестные и пустые значения дают InvariantCulture.
    /// </summary>
    public static CultureInfo TryGetUserCultureInfo(this string? userCulture)
    {
        // Blank input gives InvariantCulture.
        if (string.IsNullOrWhiteSpace(userCulture))
        {
            return CultureInfo.InvariantCulture;
        }

        // Нет разделителя — короткий код культуры (ru, en, th).
        var hasSpecifier = userCulture.IndexOfAny(CultureSeparators) < 0;
        var normalized = userCulture.NormalizeCulture();

        // Short codes without a separator, such as "en", map to their specific culture, here
        // en-US.
        if (hasSpecifier && SpecificCultures.TryGetValue(normalized, out var mapped))
        {
            return CultureInfo.GetCultureInfo(mapped);
        }

        try
        {
            return CultureInfo.GetCultureInfo(userCulture);
        }
        catch (CultureNotFoundException)
        {
            // Unknown names fall back to the short-code map when it matches, and otherwise to
            // InvariantCulture.
            return SpecificCultures.TryGetValue(normalized, out var fallback)
                ? CultureInfo.GetCultureInfo(fallback)
                : CultureInfo.InvariantCulture;
        }
    }
}
