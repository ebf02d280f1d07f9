/*
 * Password policy: a minimum length and switches for capitals, digits, lower-case letters, special
 * characters and allowed special characters.
 */
namespace Storage.Server.Contracts.ServerSettings;

public class PasswordSecurityModel
{
    public int MinLength { get; set; }
    public bool UseCapitalLetters { get; set; }
    public bool UseDigital { get; set; }
    public bool UseSpecialCharacters { get; set; }
    public bool UseLowLetter { get; set; }
    public bool UseAllowedSpecialCharacters { get; set; }
}
