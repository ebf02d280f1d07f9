using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Culture codes of users, customers and texts: short lowercase codes ("ru", "en", "th").
    /// </summary>
    public static class CultureStringExtensions
    {
        private static readonly char[] CultureSeparators = { '-', '_' };

        /// <summary>
        /// The short lowercase language code of the culture ("en-US" gives "en"); a blank culture
        /// gives <see cref="CultureConst.Default"/>.
        /// </summary>
        public static string NormalizeCulture(this string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                return CultureConst.Default;

            string trimmed = culture.Trim();
            int separator = trimmed.IndexOfAny(CultureSeparators);
            string language = separator > 0 ? trimmed.Substring(0, separator) : trimmed;
            return language.ToLowerInvariant();
        }

        /// <summary>
        /// True when the culture is one the texts are written in.
        /// </summary>
        public static bool IsSupportedCulture(this string culture)
        {
            return !string.IsNullOrWhiteSpace(culture)
                   && CultureConst.Supported.Contains(culture.NormalizeCulture(), StringComparer.Ordinal);
        }

        /// <summary>
        /// True for a blank culture or one whose language is the default one.
        /// </summary>
        public static bool IsDefaultCulture(this string culture)
        {
            return string.Equals(culture.NormalizeCulture(), CultureConst.Default, StringComparison.Ordinal);
        }

        /// <summary>
        /// The culture when it is supported, else the one fallback gives when that is supported,
        /// else <see cref="CultureConst.Default"/>; fallback is called only when needed.
        /// </summary>
        public static string ResolveCulture(this string culture, Func<string> fallback)
        {
            if (culture.IsSupportedCulture())
                return culture.NormalizeCulture();

            string other = fallback?.Invoke();
            if (other.IsSupportedCulture())
                return other.NormalizeCulture();

            return CultureConst.Default;
        }

        /// <summary>
        /// Languages to look a stored text up in, best first: the culture's language, the default
        /// language (when it differs), and last the empty language of values that hold for all.
        /// A blank culture gives only the empty language.
        /// </summary>
        public static IReadOnlyList<string> GetCultureFallbackChain(this string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                return new[] { string.Empty };

            string normalized = culture.NormalizeCulture();
            var chain = new List<string>(3) { normalized };
            if (!string.Equals(normalized, CultureConst.Default, StringComparison.Ordinal))
                chain.Add(CultureConst.Default);

            chain.Add(string.Empty);
            return chain;
        }

        /// <summary>
        /// Keys to look a culture-keyed table up with, best first: the culture as given, its
        /// language, and the default language.
        /// </summary>
        public static IEnumerable<string> GetCultureLookupChain(this string culture)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(culture) && seen.Add(culture.Trim()))
                yield return culture.Trim();

            string normalized = culture.NormalizeCulture();
            if (seen.Add(normalized))
                yield return normalized;

            if (seen.Add(CultureConst.Default))
                yield return CultureConst.Default;
        }

        /// <summary>
        /// Finds the entry of the culture in a culture-keyed table: by the culture as given, then by
        /// its language. There is no fallback to the default culture; callers choose their own.
        /// </summary>
        public static bool TrySelectByCulture<TValue>(this IReadOnlyDictionary<string, TValue> source, string culture, out TValue value)
        {
            value = default;
            if (source == null)
                return false;

            if (!string.IsNullOrWhiteSpace(culture) && source.TryGetValue(culture.Trim(), out value))
                return true;

            return source.TryGetValue(culture.NormalizeCulture(), out value);
        }
    }
}
