namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Names of the LDAP attributes that group fields are read from.
/// </summary>
public sealed class LdapFieldsMappingGroupModel
{
    public string Description { get; set; }
    public string Name { get; set; }
    public string Uid { get; set; }
    public string Member { get; set; }
    public string UserMemberField { get; set; }
    public string ChangeDate { get; set; }

    public LdapFieldsMappingGroupModel Clone() => (LdapFieldsMappingGroupModel)MemberwiseClone();
}
