using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// One user action as the action log shows it: when, who, what, and the entities it names.
/// Partial: the members a kind of action adds to the view live beside the code that fills them.
/// </summary>
public sealed partial class UserActionViewItem
{
    /// <summary>
    /// When the action happened.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Name of the user who acted.
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Id of the user who acted; null when the action has no user.
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Kind of the action.
    /// </summary>
    public UserActionType Type { get; set; }

    /// <summary>
    /// Display name of the kind of action.
    /// </summary>
    public string TypeName { get; set; }

    /// <summary>
    /// Entities the action names, in the order they are shown.
    /// </summary>
    public List<UserActionTitles> Titles { get; set; } = new();
}
