using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Priority level of one kind of user action.
/// </summary>
public sealed class UserActionPriorityItem
{
    /// <summary>
    /// Id of the action type.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Action type.
    /// </summary>
    public UserActionType Type { get; set; }

    /// <summary>
    /// Localized name of the action type.
    /// </summary>
    public string TypeName { get; set; }

    /// <summary>
    /// Priority level.
    /// </summary>
    public UserActionPriorityLevel Level { get; set; }

    /// <summary>
    /// Module (system) the action belongs to.
    /// </summary>
    public string ModuleName { get; set; }
}
