namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Names of the LDAP attributes that user fields are read from. A null name leaves the field
/// unmapped.
/// </summary>
public sealed class LdapFieldsMappingModel
{
    /// <summary>
    /// Attribute that identifies a user uniquely.
    /// </summary>
    public string UId { get; set; }
    public string Login { get; set; }
    public string FirstName { get; set; }
    public string SecondName { get; set; }
    public string MiddleName { get; set; }
    public string Email { get; set; }
    public string LinkEmail { get; set; }
    public string Phone { get; set; }
    public string BirthDate { get; set; }
    public string PrincipalName { get; set; }
    public string Position { get; set; }
    public string Organization { get; set; }
    public string City { get; set; }
    public string IsDeleted { get; set; }
    public string TeamNumber { get; set; }
    /// <summary>
    /// Attributes read by NovellLdapProviderAuthService: change time (modifyTimestamp when unset), second phone,
    /// notes (description when unset), department, group membership and photo.
    /// </summary>
    public string ChangeDate { get; set; }
    public string AdditionalPhoneNumber { get; set; }
    public string Notes { get; set; }
    public string Department { get; set; }
    public string GroupMember { get; set; }
    public string Image { get; set; }

    public LdapFieldsMappingModel Clone() => (LdapFieldsMappingModel)MemberwiseClone();
}
