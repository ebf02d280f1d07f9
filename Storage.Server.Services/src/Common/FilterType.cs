using System.ComponentModel;

namespace Storage.Server.Services.Common;

/// <summary>
/// Filter kinds. Each Description holds the field name the filter applies to.
/// </summary>
public enum FilterType
{
    /// <summary>
    /// None means no filter.
    /// </summary>
    None = 0,

    /// <summary>
    /// Потип сущности "Роль"
    /// </summary>
    [Description("RoleId")]
    RoleFilter = 1,
    /// <summary>
    /// Members without an explicit value number on from the previous one, so inserting a member
    /// shifts every value after it.
    /// </summary>
    [Description("UserStatus")]
    UserStatusFilter,

    /// <summary>
    /// Подтип сущности "Организактор
    /// </summary>
    [Description("Customer")]
    CustomerFilter,
    [Description("Position")]
    PositionFilter,
    [Description("Supervisor")]
    SupervisorFilter,

    /// <summary>
    /// Тип сущности "Роль"
    /// </summary>
    [Description("RoleType")]
    RoleTypeFilter,
    [Description("UserType")]
    UserTypeFilter,
    [Description("Gender")]
    GenderFilter,
    [Description("EmailStatus")]
    EmailStatusFilter,
    [Description("Address")]
    AddressFilter,
    [Description("BirthDate")]
    BirthDateFilter,
    [Description("DateOfCreate")]
    DateOfCreateFilter,
    [Description("LastVisitDate")]
    LastVisitDateFilter,
    [Description("Quota")]
    QuotaFilter,
    [Description("UsingQuotaSize")]
    UsingQuotaSizeFilter,
    [Description("Users")]
    UsersFilter,
    [Description("ActionTypes")]
    ActionTypesFilter,

    /// <summary>
    /// Тип сущности "типы сущностей"
    /// </summary>
    [Description("EntityTypes")]
    EntityTypesFilter,
    [Description("UserNotificationType")]
    UserNotificationType,
    [Description("UserNotificationState")]
    UserNotificationState,
    [Description("IdList")]
    DocumentIdsFilter,
    /// <summary>
    /// The Description text does not match the member name. Any code that looks filters up by
    /// Description must use this exact text.
    /// </summary>
    [Description("DirectiryIdList")]
    DirectoryIdsFilter,
    /// <summary>
    /// Тип корневых папок для странички "Последние"
    /// </summary>
    [Description("RootFolderTypes")]
    RootFolderTypes = 24,
    /// <summary>
    /// From here on the values continue from 24: LinkUser is 25, ExpirationStatus is 26, and so on.
    /// </summary>
    [Description("LinkUser")]
    LinkUser,
    [Description("ExpirationStatus")]
    ExpirationStatus,
    [Description("AccessType")]
    AccessType,
    [Description("Availability")]
    Availability,
    [Description("PasswordExists")]
    PasswordExists,
    [Description("ExpirationDate")]
    ExpirationDate,
    [Description("CreateDate")]
    CreateDate,
    [Description("ModifiedDate")]
    ModifiedDate,

    /// <summary>Names of the same filters used by controllers of another version (Statistics, UserQuotas, UsersHistory, UserActions).</summary>
    Customer = CustomerFilter,
    User = UsersFilter,
    Users = UsersFilter,
    Type = RoleTypeFilter,
    Role = RoleFilter,
    RoleType = RoleTypeFilter,
    UserType = UserTypeFilter,
    Supervisor = SupervisorFilter,
    Position = PositionFilter,
    Quota = QuotaFilter,
    Gender = GenderFilter,
    EmailStatus = EmailStatusFilter,
    UserAction = ActionTypesFilter,
    AuthAction = ActionTypesFilter,

    /// <summary>Date range of the listed actions (UsersHistory, UserActions, Statistics of another version); a new value.</summary>
    [Description("Date")]
    Date = 32,
    /// <summary>Kinds of user actions (UserActionsController of another version); a new value.</summary>
    [Description("KindUserAction")]
    KindUserAction = 33
}
