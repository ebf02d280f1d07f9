using System.Collections.Generic;
using System.Text;

namespace Storage.Server.Services.Impl.Contacts;

/// <summary>
/// Converts text typed with the English keyboard layout into what the same keys give in the
/// Russian (ЙЦУКЕН) layout, so that "ghbdtn" becomes "привет". Characters without a key
/// counterpart are kept.
/// </summary>
public static class EngToRusConverter
{
    private const string English = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~";
    private const string Russian = "йцукенгшщзхъфывапролджэячсмитьбюёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ";

    private static readonly Dictionary<char, char> Map = BuildMap();

    /// <summary>Returns the text as the Russian layout gives it; null or empty text is returned as is.</summary>
    public static string ConvertToRu(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            builder.Append(Map.TryGetValue(c, out var ru) ? ru : c);
        }

        return builder.ToString();
    }

    private static Dictionary<char, char> BuildMap()
    {
        var map = new Dictionary<char, char>(English.Length);
        for (var i = 0; i < English.Length; i++)
        {
            map[English[i]] = Russian[i];
        }

        return map;
    }
}
