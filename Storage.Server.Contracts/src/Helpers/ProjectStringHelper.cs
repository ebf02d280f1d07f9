/*
 * Builds short upper-case keys from names. Transliteration maps Cyrillic letters to Latin text and
 * replaces punctuation and spaces with letters. GenerateKey always transliterates first and then
 * samples the result at evenly spaced positions.
 */
using System.Globalization;
using System.Text;

namespace Storage.Server.Contracts.Helpers;

public static class ProjectStringHelper
{
    /// <summary>
    /// Updated project service key generation logic 
    /// </summary>
    /// <example>
    /// ЭЙ = A
    /// </example>
    public static string GenerateKey(this string name)
    {
        // A null name passes through Transliteration as null, so ToUpper then throws
        // NullReferenceException.
        var value = name
            .Transliteration()
            .ToUpper(CultureInfo.InvariantCulture);

        var length = value.Length;
        // The step is a third of the length, at least 1, so names of one to five characters keep
        // every character and longer ones keep three or four, e.g. "MOJZPROEKT" (10 characters)
        // uses step 3 and takes indexes 0, 3, 6 and 9, giving "MZOT".
        var partLength = length / 3;
        if (partLength == 0)
            partLength = 1;
        StringBuilder sb = new StringBuilder(4);
        for (var i = 0; i < length;)
        {
            if (length > i)
            {
                sb.Append(value[i]);
            }

            i = i + partLength;
        }

        return sb.ToString();
    }

    // ReSharper disable once CyclomaticComplexity
    public static string Transliteration(this string value)
    {
        // Null or whitespace-only input is returned as given, not upper-cased.
        if (string.IsNullOrWhiteSpace(value))
            return value;
        var sb = new StringBuilder(value.Length + 10);
        // The two-letter pairs are replaced before the per-character pass; their Latin results
        // then go through the default branch unchanged, so "ЭЙ" ends as "A".
        var checkString = value.ToUpperInvariant().Replace("ЭЙ", "A").Replace("АЙ", "Y");
        // Example: "Мой проект" upper-cases to "МОЙ ПРОЕКТ" and yields "MOJZPROEKT", with the
        // space turning into 'Z'.
        for (var i = 0; i < checkString.Length; i++)
        {
            var symbol = checkString[i];
            switch (symbol)
            {
                // Hard and soft signs produce no output.
                case 'Ъ':
                case 'Ь':
                    continue;
                case 'А':
                    sb.Append('A');
                    continue;
                case 'Б':
                    sb.Append('B');
                    continue;
                case 'В':
                    sb.Append('V');
                    continue;
                case 'Г':
                    sb.Append('G');
                    continue;
                case 'Д':
                    sb.Append('D');
                    continue;
                case 'Е':
                    sb.Append('E');
                    continue;
                case 'Ё':
                    sb.Append("YO");
                    continue;
                case 'Ж':
                    sb.Append('G');
                    continue;
                case 'З':
                    sb.Append('Z');
                    continue;
                case 'И':
                    sb.Append('I');
                    continue;
                case 'К':
                    sb.Append('K');
                    continue;
                case 'Л':
                    sb.Append('L');
                    continue;
                case 'М':
                    sb.Append('M');
                    continue;
                case 'Н':
                    sb.Append('N');
                    continue;
                case 'О':
                    sb.Append('O');
                    continue;
                case 'П':
                    sb.Append('P');
                    continue;
                case 'Р':
                    sb.Append('R');
                    continue;
                case 'С':
                    sb.Append('S');
                    continue;
                case 'Т':
                    sb.Append('T');
                    continue;
                case 'У':
                    sb.Append('U');
                    continue;
                case 'Ф':
                    sb.Append('F');
                    continue;
                case 'Х':
                    sb.Append('H');
                    continue;
                case 'Ц':
                    sb.Append('Z');
                    continue;
                case 'Ч':
                    sb.Append("CH");
                    continue;
                case 'Ш':
                    sb.Append("SH");
                    continue;
                case 'Щ':
                    sb.Append("SHCH");
                    continue;
                case 'Э':
                    sb.Append('E');
                    continue;
                case 'Ю':
                    sb.Append('U');
                    continue;
                case 'Я':
                    sb.Append("YA");
                    continue;
                case 'Ы':
                    sb.Append('Y');
                    continue;
                case 'Й':
                    sb.Append('J');
                    continue;
                // Characters with no mapping are kept if they are letters or digits, including
                // Latin and other scripts; any other character becomes 'A' when its code is
                // divisible by 3 and 'Z' otherwise, e.g. '-' (45) gives 'A'.
                default:
                    if (char.IsLetterOrDigit(symbol))
                        sb.Append(symbol);
                    else
                        sb.Append(symbol % 3 == 0 ? 'A' : 'Z');
                    break;
            }
        }

        return sb.ToString();
    }
}
