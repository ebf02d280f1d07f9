/*
 * Identifies a group of customer settings. None is the default zero, and members are numbered by
 * declaration order, so inserting or reordering members changes their stored values.
 */
namespace Storage.Server.Controllers.Models.Customer
{
  public enum CustomerSettingType
  {
    None,
    UserIpType,
    AdminIpType,
    SessionDurationType,
    PassEnterCountType,
    LdapType,
    Smtp,
    PasswordSecurity,
    QuotaRules,
    TimeZoneAndCulture,
    ExternalLinkRules,
    RoomsAccess,
    ExportUserActionsSettings,
    StorageConfigurationSettings,
    DocVersionsLimit,
    FolderStructure,
    ClearDirectoriesSettings,
    UsersEntitiesEventsSubscription,
    CustomerLocalNetworks,
    UserSessions
  }
}
