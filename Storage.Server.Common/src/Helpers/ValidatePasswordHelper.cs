using System.Linq;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Checks a password against the character rules of a link or account.
    /// </summary>
    public static class ValidatePasswordHelper
    {
        /// <summary>
        /// Which required kinds of characters the password lacks: an upper case letter when
        /// isHigh, a digit when isDigit, a lower case letter when isLow. A rule that is not asked for
        /// never fails.
        /// </summary>
        public static PasswordCharacterErrors ValidatePassword(string password, bool isHigh, bool isDigit, bool isLow)
        {
            string value = password ?? string.Empty;
            return new PasswordCharacterErrors
            {
                IsCapitalError = isHigh && !value.Any(char.IsUpper),
                IsDigitalError = isDigit && !value.Any(char.IsDigit),
                IsLowError = isLow && !value.Any(char.IsLower)
            };
        }
    }
}
