using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов получения списка избранного
/// </summary>
public sealed class GetFavoriteUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Entity type whose favorites list was requested.
    /// </summary>
    public EntityTypes Type { get; set; }
}
