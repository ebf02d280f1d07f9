using System;

namespace Storage.Server.Common
{
    /// <summary>
    /// One row of the MessageSettings table.
    /// </summary>
    public class MessageSettingsData
    {
        public long Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Language of the text; empty for a value that holds for every language.
        /// </summary>
        public string Lang { get; set; }

        /// <summary>
        /// Host the value is set for; null for every host.
        /// </summary>
        public string Host { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Set by an administrator rather than shipped; null keeps the stored flag on save.
        /// </summary>
        public bool? IsCustom { get; set; }
    }
}
