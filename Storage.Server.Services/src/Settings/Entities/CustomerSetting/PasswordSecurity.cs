namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Password rules of an organisation.
/// </summary>
public sealed class PasswordSecurity
{
    public int MinLength { get; set; }
    public bool UseCapitalLetters { get; set; }
    public bool UseDigital { get; set; }
    public bool UseSpecialCharacters { get; set; }
    /// <summary>
    /// These two flags are nullable, unlike the older flags above, so settings saved without them
    /// read as null rather than false.
    /// </summary>
    public bool? UseLowLetter { get; set; }
    public bool? UseAllowedSpecialCharacters { get; set; }

    public PasswordSecurity Clone() => (PasswordSecurity)MemberwiseClone();
}
