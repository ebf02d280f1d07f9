namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// LDAP connection and import settings of an organisation.
/// </summary>
public sealed class LdapSettingsModel
{
    public bool Enabled { get; set; }
    public string Server { get; set; }
    public string UserFilter { get; set; }
    public string AccountFilter { get; set; }
    public string GroupDn { get; set; }
    public string GroupFilter { get; set; }
    /// <summary>
    /// Port, UseSsl, Signing and ReferralFollowing are nullable, so null means the value was not
    /// configured.
    /// </summary>
    public int? Port { get; set; }
    public string Domain { get; set; }
    public string DN { get; set; }
    public bool? UseSsl { get; set; }
    public bool? Signing { get; set; }
    public string Login { get; set; }
    /// <summary>
    /// Directory bind password, kept with the stored settings.
    /// </summary>
    public string Password { get; set; }
    public bool GroupEnabled { get; set; }
    public LdapFieldsMappingModel Mapping { get; set; }
    public LdapFieldsMappingGroupModel GroupMapping { get; set; }
    public bool? ReferralFollowing { get; set; }

    /// <summary>
    /// Deep copy; the mappings are copied too.
    /// </summary>
    public LdapSettingsModel Clone()
    {
        var copy = (LdapSettingsModel)MemberwiseClone();
        copy.Mapping = Mapping?.Clone();
        copy.GroupMapping = GroupMapping?.Clone();
        return copy;
    }
}
