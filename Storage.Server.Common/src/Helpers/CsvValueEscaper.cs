using System.Linq;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Writes values into CSV rows.
    /// </summary>
    public static class CsvValueEscaper
    {
        /// <summary>
        /// The value as a CSV field: quoted, with inner quotes doubled, when it holds the separator,
        /// a quote or a line break; null gives an empty field.
        /// </summary>
        public static string Escape(string value, char separator)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            bool needsQuotes = value.IndexOf(separator) >= 0
                               || value.IndexOf('"') >= 0
                               || value.IndexOf('\n') >= 0
                               || value.IndexOf('\r') >= 0;
            return needsQuotes ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        /// <summary>
        /// The values escaped and joined with the separator.
        /// </summary>
        public static string JoinRow(char separator, params string[] values)
        {
            return string.Join(separator, (values ?? new string[0]).Select(value => Escape(value, separator)));
        }
    }
}
