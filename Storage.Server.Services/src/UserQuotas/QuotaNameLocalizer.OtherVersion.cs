/*
 * Translates stored quota names into a requested culture through a fixed in-memory table, keyed
 * first by name and then by culture code. A name or culture without an entry is returned
 * unchanged, as is any call with a null or empty name or culture.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Users.Entities;

namespace Storage.Server.Services.UserQuotas;

public static class QuotaNameLocalizer
{
    /// <summary>
    /// Both dictionaries use the default string comparer, so name and culture lookups are exact and
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _translations = new()
    {
        ["Базовая квота"] = new()
        {
            [CultureConst.Ru] = "Базовая квота",
            [CultureConst.En] = "Basic quota"
        }
    };

    public static string Localize(string name, string culture)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(culture))
            return name;

        // Both lookups must succeed to translate; a missing name or missing culture falls back to
        // the input name.
        return _translations.TryGetValue(name, out var byCulture) && byCulture.TryGetValue(culture, out var translated)
            ? translated
            : name;
    }
}
