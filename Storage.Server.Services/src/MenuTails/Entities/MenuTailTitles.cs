using System.Collections.Generic;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.MenuTails.Entities;

/// <summary>
/// Titles of a menu tile, keyed by culture.
/// </summary>
public static class MenuTailTitles
{
    /// <summary>
    /// The title for the culture (looked up as given, then by its language), or null when the tile
    /// has none for it.
    /// </summary>
    public static string GetTitle(IReadOnlyDictionary<string, string> titles, string culture)
    {
        if (titles != null && titles.TrySelectByCulture(culture, out var title) && !string.IsNullOrWhiteSpace(title))
        {
            return title;
        }

        return null;
    }

    /// <summary>
    /// Titles with their cultures brought to the short language code ("en-US" gives "en").
    /// Blank titles are dropped; a culture the texts are not written in is refused.
    /// </summary>
    public static Dictionary<string, string> NormalizeAndValidate(IDictionary<string, string> titleLocals)
    {
        var result = new Dictionary<string, string>();
        if (titleLocals == null)
        {
            return result;
        }

        foreach (var (culture, title) in titleLocals)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                continue;
            }

            if (!culture.IsSupportedCulture())
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Culture \"{culture}\" is not supported.");
            }

            result[culture.NormalizeCulture()] = title.Trim();
        }

        return result;
    }
}
