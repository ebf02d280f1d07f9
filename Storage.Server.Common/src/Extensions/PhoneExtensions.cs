using System.Linq;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Phone number helpers.
    /// </summary>
    public static class PhoneExtensions
    {
        /// <summary>
        /// True when the text is a phone number: an optional leading '+', then 10 to 15 digits with
        /// only spaces, '-', '(' and ')' between them (no letters, no '@').
        /// </summary>
        public static bool IsPhone(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string text = value.Trim();
            if (text.StartsWith('+'))
                text = text.Substring(1);

            if (text.Any(c => !char.IsDigit(c) && c != ' ' && c != '-' && c != '(' && c != ')'))
                return false;

            int digits = text.Count(char.IsDigit);
            return digits >= 10 && digits <= 15;
        }
    }
}
