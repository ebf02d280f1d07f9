namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Локализованное описание действия пользователя
/// </summary>
public sealed class UserActionDescription
{
    /// <summary>
    /// Id действия
    /// </summary>
    public long ActionId { get; set; }

    /// <summary>
    /// Культура
    /// </summary>
    public string Culture { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string Description { get; set; }
}
