namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// The text, address and changed values that UserActionService (004) puts on each view item.
/// </summary>
public sealed partial class UserActionViewItem
{
    /// <summary>
    /// Localized description of the action.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// IP address the action came from.
    /// </summary>
    public string Ip { get; set; }

    /// <summary>
    /// Old value as plain text.
    /// </summary>
    public string OldValue { get; set; }

    /// <summary>
    /// New value as plain text.
    /// </summary>
    public string NewValue { get; set; }

    /// <summary>
    /// Old values of the keys that changed.
    /// </summary>
    public Dictionary<UserActionJsonValueKeys, List<string>> OldValues { get; set; }

    /// <summary>
    /// New values of the keys that changed.
    /// </summary>
    public Dictionary<UserActionJsonValueKeys, List<string>> NewValues { get; set; }
}
