using System;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Picks the plural form of a word for a number.
    /// </summary>
    public static class PluralForms
    {
        /// <summary>
        /// The form for count out of forms separated by '|': three Russian forms ("изменение|
        /// изменения|изменений": 1, 2-4, 5-20 and so on) or two forms for other languages
        /// ("change|changes"). With fewer forms than needed the last one given is used.
        /// </summary>
        public static string Select(string forms, int count, string culture)
        {
            if (string.IsNullOrEmpty(forms))
                return forms ?? string.Empty;

            string[] variants = forms.Split('|');
            int index = string.Equals(culture.NormalizeCulture(), CultureConst.Ru, StringComparison.Ordinal)
                ? RussianIndex(count)
                : Math.Abs((long)count) == 1 ? 0 : 1;

            return variants[Math.Min(index, variants.Length - 1)];
        }

        private static int RussianIndex(int count)
        {
            long n = Math.Abs((long)count);
            long lastTwo = n % 100;
            long last = n % 10;
            if (lastTwo >= 11 && lastTwo <= 14)
                return 2;

            if (last == 1)
                return 0;

            return last >= 2 && last <= 4 ? 1 : 2;
        }
    }
}
