/*
 * Builds short uppercase keys from names by turning Cyrillic text into Latin letters and then
 * sampling characters from the result. Transliteration uppercases the input, swaps two letter
 * pairs and maps each character through a switch. GenerateKey calls Transliteration and keeps
 * every step-th character. A result of six or more characters gives a key of three or four
 * characters, and shorter results are kept whole.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Contracts.Helpers
{
    public static class StringHelper
    {
        /// <summary>
        /// The step is a third of the transliterated length, rounded down, and is raised to 1 for
        /// lengths up to two. For example, МОСКВА becomes MOSKVA, which has length 6 and step 2, so
        /// indexes 0, 2 and 4 are kept and the key is MSV. Lengths 3 to 5 get step 1 and keep every
        /// character. A null name comes back from Transliteration as null and throws at ToUpper. A
        /// whitespace-only name is returned as that whitespace.
        /// </summary>
        public static string GenerateKey(this string name)
        {
            var transliteration = name.Transliteration().ToUpper();

            var count = transliteration.Length;
            var step = count / 3;

            //чтобы прога не грохнулась
            if (step == 0)
                step = 1;

            var stringBuilder = new StringBuilder(4);

            for (var i = 0; i < count; i += step)
            {
                if (count > i)
                    stringBuilder.Append(transliteration[i]);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Null, empty and whitespace-only input is returned unchanged. Otherwise the output is
        /// uppercase: hard and soft signs are dropped, other mapped Cyrillic letters become Latin
        /// letters, unmapped letters and digits are kept, and every other character becomes A or Z.
        /// </summary>
        public static string Transliteration(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // The extra 10 of capacity is room for letters that expand into several Latin
            // characters, such as Щ, which gives four. The builder still grows past this if
            // needed.
            var stringBuilder = new StringBuilder(value.Length + 10);

            //заменяем 2 часто шибающие буквы
            var str = value.ToUpperInvariant()
                .Replace("ЭЙ", "A")
                .Replace("АЙ", "Y");

            // The pair replacements run on the whole string before this loop, so their Latin
            // output reaches the default branch and is copied as is. For example, МАЙ becomes МY
            // and then MY.
            for (var i = 0; i < str.Length; i++)
            {
                switch (str[i])
                {
                    case 'Ъ':
                    case 'Ь':
                        continue;
                    case 'А':
                        stringBuilder.Append("A"); continue;
                    case 'Б':
                        stringBuilder.Append("B"); continue;
                    case 'В':
                        stringBuilder.Append("V"); continue;
                    case 'Г':
                        stringBuilder.Append("G"); continue;
                    case 'Д':
                        stringBuilder.Append("D"); continue;
                    case 'Е':
                        stringBuilder.Append("E"); continue;
                    case 'Ё':
                        stringBuilder.Append("YO"); continue;
                    case 'Ж':
                        stringBuilder.Append("G"); continue;
                    case 'З':
                        stringBuilder.Append("Z"); continue;
                    case 'И':
                        stringBuilder.Append("I"); continue;
                    case 'К':
                        stringBuilder.Append("K"); continue;
                    case 'Л':
                        stringBuilder.Append("L"); continue;
                    case 'М':
                        stringBuilder.Append("M"); continue;
                    case 'Н':
                        stringBuilder.Append("N"); continue;
                    case 'О':
                        stringBuilder.Append("O"); continue;
                    case 'П':
                        stringBuilder.Append("P"); continue;
                    case 'Р':
                        stringBuilder.Append("R"); continue;
                    case 'С':
                        stringBuilder.Append("S"); continue;
                    case 'Т':
                        stringBuilder.Append("T"); continue;
                    case 'У':
                        stringBuilder.Append("U"); continue;
                    case 'Ф':
                        stringBuilder.Append("F"); continue;
                    case 'Х':
                        stringBuilder.Append("H"); continue;
                    case 'Ц':
                        stringBuilder.Append("Z"); continue;
                    case 'Ч':
                        stringBuilder.Append("CH"); continue;
                    case 'Ш':
                        stringBuilder.Append("SH"); continue;
                    case 'Щ':
                        stringBuilder.Append("SHCH"); continue;
                    case 'Э':
                        stringBuilder.Append("E"); continue;
                    case 'Ю':
                        stringBuilder.Append("U"); continue;
                    case 'Я':
                        stringBuilder.Append("YA"); continue;
                    case 'Ы':
                        stringBuilder.Append("Y"); continue;
                    case 'Й':
                        stringBuilder.Append("J"); continue;
                    default:
                        if (Char.IsLetterOrDigit(str[i]))
                        {
                            stringBuilder.Append(str[i]);
                        }
                        else
                        {
                            // Spaces, punctuation and other symbols are replaced by a letter
                            // chosen from the character code modulo 3. A space (32, remainder 2)
                            // becomes Z, and a hyphen (45, remainder 0) becomes A.
                            if (str[i] % 3 == 0)
                            {
                                stringBuilder.Append("A");
                            }
                            else
                            {
                                stringBuilder.Append("Z");
                            }
                        }
                        break;
                }
            }

            return stringBuilder.ToString();
        }
    }
}
