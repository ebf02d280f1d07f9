namespace Storage.Server.Services.Helpers;

/// <summary>
/// What <see cref="PasswordHelper.ValidatePasswordWithReport"/> found in a password: the first broken
/// rule (None when it passed) and the kinds of characters it holds, for logging without the password.
/// </summary>
public sealed class PasswordValidationReport
{
    public bool IsValid { get; set; }
    public PasswordValidationFailedRule FailedRule { get; set; }
    public int Length { get; set; }
    public bool HasUpper { get; set; }
    public bool HasLower { get; set; }
    public bool HasDigit { get; set; }
    public bool HasSpecial { get; set; }
    public bool HasWhitespace { get; set; }
    public bool HasControlCharacter { get; set; }
    public bool HasForbiddenSpecialCharacter { get; set; }
    public bool HasUnsupportedCharacter { get; set; }
    public bool HasCyrillic { get; set; }
}
