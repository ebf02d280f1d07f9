/*
 * Phone and email helpers. NormalizePhone and NormalizePhoneForComparison reduce text to digits
 * and rewrite 10-digit numbers and 8-prefixed 11-digit numbers to start with 7. ParsePhone first
 * returns null when ParseEmail finds an email in the input, then takes the first 11-digit match
 * and passes it through NormalizePhone.
 */
using System.Text.RegularExpressions;

namespace Storage.Server.Contracts.Helpers;

public static class AdditionalStringExtensions
{
    /// <summary>
    /// Unlike NormalizePhoneForComparison, input with no digits gives an empty string, not null;
    /// for example "8 (123) 456-78-90" becomes 81234567890 and then 71234567890.
    /// </summary>
    public static string? NormalizePhone(this string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        phone = phone.TrimStart().TrimEnd();
        phone = Regex.Replace(phone, @"[\D]", string.Empty);

        if (phone.Length == 10)
        {
            phone = $"7{phone}";
        }

        if (phone.Length == 11 && phone[0] == '8')
        {
            phone = $"7{phone[1..]}";
        }

        return phone;
    }

    /// <summary>
    /// Normalizes a phone for comparison: keeps digits only, folds 10-digit numbers and
    /// 8-prefixed 11-digit numbers onto the 7-prefixed form; returns null when no digits remain.
    /// </summary>
    public static string? NormalizePhoneForComparison(this string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        var digits = Regex.Replace(phone.Trim(), @"[\D]", string.Empty);

        if (digits.Length == 0)
        {
            return null;
        }

        if (digits.Length == 10)
        {
            digits = "7" + digits;
        }
        else if (digits.Length == 11 && digits[0] == '8')
        {
            digits = "7" + digits[1..];
        }

        return digits;
    }

    public static string? ParsePhone(this string phone)
    {
        if (!string.IsNullOrEmpty(phone.ParseEmail()))
        {
            return null;
        }

        phone = phone.Trim(' ', '\t', '\u00A0');

        // The pattern needs exactly 11 digits, each optionally preceded by dashes, brackets or
        // spaces, so a 10-digit number never matches; "+7 (123) 456-78-90" matches whole and
        // normalizes to 71234567890.
        var regex = new Regex(@"[\+\(\s]*(([\-\(\)\s]*[0-9]){11})", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var match = regex.Match(phone);

        return !match.Success ? null : match.Value.NormalizePhone();
    }

    public static string? ParseEmail(this string email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }

        email = email.Trim(' ', '\t', '\u00A0');

        // Returns the first address-like substring rather than the whole input; the part after the
        // last dot must be 2 to 6 letters, matched case-insensitively.
        var regex = new Regex(@"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,6}", RegexOptions.IgnoreCase);
        var match = regex.Match(email);

        return !match.Success ? null : match.Value;
    }
}
