using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Common payload of every user action record: the operation context plus optional old and new
/// values as plain strings; derived classes add the action-specific fields.
/// </summary>
public class UserActionJsonBase
{
    /// <summary>
    /// Context of the operation.
    /// </summary>
    public ApiContext Context { get; set; }

    /// <summary>
    /// Old value.
    /// </summary>
    public string OldValue { get; set; }

    /// <summary>
    /// New value.
    /// </summary>
    public string NewValue { get; set; }

    /// <summary>
    /// Customer of the acting user (EventService writes it with the event actions).
    /// </summary>
    public long? CustomerId { get; set; }

    /// <summary>
    /// Values before the action, by key (DocumentService writes them; the action log shows the keys that changed).
    /// </summary>
    public Dictionary<UserActionJsonValueKeys, List<string>> OldValues { get; set; }

    /// <summary>
    /// Values after the action, by key.
    /// </summary>
    public Dictionary<UserActionJsonValueKeys, List<string>> NewValues { get; set; }
}
