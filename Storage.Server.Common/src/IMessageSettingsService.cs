namespace Storage.Server.Common
{
    /// <summary>
    /// Texts and settings kept in the MessageSettings table: a value per key, per language and
    /// per host.
    /// </summary>
    public interface IMessageSettingsService
    {
        /// <summary>
        /// The value of the key in the language (or a fallback language), or def when there is none.
        /// </summary>
        string GetByKey(string key, string lang, string def = null);

        /// <summary>
        /// The value of the key set for the host, or def when there is none.
        /// </summary>
        string GetByHost(string key, string host, string def = null);

        /// <summary>
        /// Removes the value of the key in the language.
        /// </summary>
        void Delete(string key, string lang);

        /// <summary>
        /// The value of the key with no language, or null.
        /// </summary>
        string GetByKey(string key);

        /// <summary>
        /// The value of the key in the language, or def when there is none.
        /// </summary>
        string GetDefault(string key, string def = null, string lang = null);

        /// <summary>
        /// Stores the value of the key in the language.
        /// </summary>
        void Add(string key, string value, string lang);
    }
}
