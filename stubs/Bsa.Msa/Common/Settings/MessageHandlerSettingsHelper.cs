// Stand-in for the outside library Bsa.Msa (not served by any package registry): typed reads of handler and
// command attributes. Written from the calls GetAttStrValue/GetAttIntValue/GetAttBoolValue in the project.

using System.Globalization;

namespace Bsa.Msa.Common.Settings;

/// <summary>Reads one attribute of an <see cref="ISettings"/>, falling back to a default.</summary>
public static class MessageHandlerSettingsHelper
{
    /// <summary>The attribute's text; <paramref name="defaultValue"/> when the settings or the attribute are missing.</summary>
    public static string GetAttStrValue(this ISettings settings, string name, string defaultValue = null)
    {
        var value = settings?.GetAttribute(name);
        return value ?? defaultValue;
    }

    /// <summary>
    /// The attribute as an integer (invariant culture); <paramref name="defaultValue"/> when it is missing,
    /// blank or not a number.
    /// </summary>
    public static int GetAttIntValue(this ISettings settings, string name, int defaultValue = 0)
    {
        var value = settings?.GetAttribute(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// The attribute as a flag: "true"/"false" (any case) or a number (non-zero is true);
    /// <paramref name="defaultValue"/> when it is missing or unreadable.
    /// </summary>
    public static bool GetAttBoolValue(this ISettings settings, string name, bool defaultValue = false)
    {
        var value = settings?.GetAttribute(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        value = value.Trim();
        if (bool.TryParse(value, out var flag))
        {
            return flag;
        }

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number != 0
            : defaultValue;
    }
}
