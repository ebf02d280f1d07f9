namespace Storage.Server.Services.Emails;

/// <summary>
/// Rules a mailbox password must follow, with a regular expression that checks them all at once.
/// </summary>
public sealed class MailServerPasswordRuleSet
{
    public int MinLength { get; set; }
    public int MaxLength { get; set; }
    public bool ForbidWhitespace { get; set; }
    public bool RequireUppercase { get; set; }
    public bool RequireLowercase { get; set; }
    public bool RequireDigit { get; set; }
    /// <summary>
    /// Special characters a password may hold.
    /// </summary>
    public string AllowedSpecialCharacters { get; set; }
    /// <summary>
    /// Special characters a password may not hold; null when only the allowed ones are listed.
    /// </summary>
    public string ForbiddenSpecialCharacters { get; set; }
    /// <summary>
    /// Regular expression a valid password matches.
    /// </summary>
    public string Regex { get; set; }
}
