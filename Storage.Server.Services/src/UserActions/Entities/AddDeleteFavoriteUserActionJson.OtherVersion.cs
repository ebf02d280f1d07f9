/*
 * Property bag of a user action on favorites, carrying one id, several ids or names, plus an
 * entity type and entity.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class AddDeleteFavoriteUserActionJson : UserActionJsonBase
{
    public long? EntityId { get; set; }
    public long[]? EntityIds { get; set; }
    public string[]? Names { get; set; }
    public EntityTypes Type { get; set; }
    public UserActionEntity? Entity { get; set; }
}
