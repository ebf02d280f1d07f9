using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Storage.Server.Common
{
    /// <summary>
    /// String helpers: hashes, e-mail checks, URL joining and trimming.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Shortest password an e-mail server account accepts.
        /// </summary>
        public const int EmailServerPasswordMinLength = 8;

        /// <summary>
        /// Longest password an e-mail server account accepts.
        /// </summary>
        public const int EmailServerPasswordMaxLength = 22;

        /// <summary>
        /// Characters other than letters and digits that an e-mail server password may hold.
        /// </summary>
        public const string EmailServerPasswordSpecialChars = @"|~@#%^*_+=-?:{}[]\/";

        private static readonly Regex EmailRegex = new(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Local part of an address the mail server scripts can create: latin letters, digits,
        /// dot, underscore and hyphen.
        /// </summary>
        private static readonly Regex EmailIntegrationLocalPartRegex = new(
            @"^[A-Za-z0-9._-]+$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// SHA-1 of the UTF-8 bytes of the text, as uppercase hex; null for null.
        /// </summary>
        public static string GetSha1Hash(this string value)
        {
            if (value == null)
                return null;

            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes of the text, as uppercase hex; null for null.
        /// </summary>
        public static string GetMd5(this string value)
        {
            if (value == null)
                return null;

            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }

        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The text cut to at most max characters.
        /// </summary>
        public static string GetSubstringMax(this string value, int max)
        {
            if (value == null || value.Length <= max)
                return value;

            return value.Substring(0, Math.Max(0, max));
        }

        /// <summary>
        /// Joins a base address and a relative path with exactly one slash between them.
        /// </summary>
        public static string UrlCombine(this string baseUrl, string relative)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return relative ?? string.Empty;

            if (string.IsNullOrEmpty(relative))
                return baseUrl;

            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        /// <summary>
        /// True for a text of the form name@domain.zone.
        /// </summary>
        public static bool IsValidEmail(this string email)
        {
            return !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());
        }

        /// <summary>
        /// True for an address the mail server integration can create: a valid address whose
        /// local part holds only latin letters, digits, '.', '_' and '-'.
        /// </summary>
        public static bool IsValidateEmailIntegration(this string email)
        {
            if (!email.IsValidEmail())
                return false;

            string localPart = email.Trim().Split('@')[0];
            return EmailIntegrationLocalPartRegex.IsMatch(localPart);
        }

        /// <summary>
        /// True for a password an e-mail server account accepts: 8 to 22 characters with upper and
        /// lower case letters and digits, no spaces, and no other characters than
        /// <see cref="EmailServerPasswordSpecialChars"/>.
        /// </summary>
        public static bool IsValidateEmailPassword(this string password)
        {
            if (string.IsNullOrEmpty(password)
                || password.Length < EmailServerPasswordMinLength
                || password.Length > EmailServerPasswordMaxLength)
                return false;

            bool hasUpper = false, hasLower = false, hasDigit = false;
            foreach (char c in password)
            {
                if (char.IsUpper(c))
                    hasUpper = true;
                else if (char.IsLower(c))
                    hasLower = true;
                else if (char.IsDigit(c))
                    hasDigit = true;
                else if (EmailServerPasswordSpecialChars.IndexOf(c) < 0)
                    return false;
            }

            return hasUpper && hasLower && hasDigit;
        }

        /// <summary>
        /// The rule an e-mail server password must follow, for error messages.
        /// </summary>
        public static string GetEmailServerPasswordValidationRuleDescription()
        {
            return $"the password must be {EmailServerPasswordMinLength} to {EmailServerPasswordMaxLength} characters long, "
                   + "contain upper and lower case letters and digits, have no spaces, "
                   + $"and may contain only these special characters: {EmailServerPasswordSpecialChars}";
        }
    }
}
