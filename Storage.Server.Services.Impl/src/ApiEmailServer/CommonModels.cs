/*
 * Status and grouping values for the e-mail server integration; the three status enums use -1 for
 * Deleted and 1 for Active, differing only in the name given to 0.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public enum EmailGroupType
{
    Default = 0,
    Ldap = 1,
    SharedMailbox = 2,
    Mailing = 3
}
public enum LdapServerStatus
{
    Deleted = -1,
    Inactive = 0,
    Active = 1
}
public enum LdapSyncConfigStatus
{
    Deleted = -1,
    Inactive = 0,
    Active = 1
}
public enum CommonSettingsStatus
{
    Deleted = -1,
    None = 0,
    Active = 1
}
public enum EmailCommonSettingsStatus
{
    Deleted = -1,
    None = 0,
    Active = 1
}
