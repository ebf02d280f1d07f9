using System;
using System.Globalization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Common
{
    /// <summary>
    /// Shortcuts over <see cref="IMessageSettingsService"/>.
    /// </summary>
    public static class MessageSettingsServiceExtensions
    {
        /// <summary>
        /// Key of the culture given to users and customers that have none.
        /// </summary>
        public const string DefaultCultureKey = "DefaultCulture";

        /// <summary>
        /// The value of the key with no language, or null.
        /// </summary>
        public static string Get(this IMessageSettingsService service, string key)
        {
            return service.GetByKey(key);
        }

        /// <summary>
        /// The value of the key converted to T, or def when the key is not set or does not convert.
        /// </summary>
        public static T GetDefault<T>(this IMessageSettingsService service, string key, T def, string lang = null)
        {
            string value = service.GetByKey(key, lang);
            if (string.IsNullOrWhiteSpace(value))
                return def;

            if (value is T typed)
                return typed;

            try
            {
                Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return def;
            }
        }

        /// <summary>
        /// The text of the key in the culture; when none is set, the Russian fallback for a Russian
        /// (or empty) culture and the English one for any other.
        /// </summary>
        public static string GetLocalized(this IMessageSettingsService service, string key, string culture, string fallbackRu, string fallbackEn)
        {
            string fallback = IsRussian(culture) ? fallbackRu : fallbackEn;
            return service.GetByKey(key, culture, fallback) ?? fallback;
        }

        /// <summary>
        /// The text of the key in the culture, falling back to the (Ru, En) pair.
        /// </summary>
        public static string GetLocalized(this IMessageSettingsService service, string key, string culture, (string Ru, string En) fallback)
        {
            return service.GetLocalized(key, culture, fallback.Ru, fallback.En);
        }

        /// <summary>
        /// The culture set for the installation, or <see cref="CultureConst.Default"/>.
        /// </summary>
        public static string GetDefaultCulture(this IMessageSettingsService service)
        {
            string culture = service.GetDefault(DefaultCultureKey, CultureConst.Default);
            return culture.IsSupportedCulture() ? culture.NormalizeCulture() : CultureConst.Default;
        }

        private static bool IsRussian(string culture)
        {
            return string.IsNullOrWhiteSpace(culture)
                   || string.Equals(culture.NormalizeCulture(), CultureConst.Ru, StringComparison.Ordinal);
        }
    }
}
