using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// One entity named in a user action as the log shows it: its name, link and type.
/// </summary>
public sealed partial class UserActionTitles
{
    /// <summary>
    /// Name of the entity (folder names localized).
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Link to the entity; null when it has none.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Type of the entity.
    /// </summary>
    public EntityTypes Type { get; set; }
}
