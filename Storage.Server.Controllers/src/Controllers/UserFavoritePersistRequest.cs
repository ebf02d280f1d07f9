using Storage.Server.Dal.Favorites;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Запрос на сохранения данных об избранном
/// </summary>
public sealed class UserFavoritePersistRequest
{
    /// <summary>
    /// Идентификатор сохраняемой сущности
    /// </summary>
    public long? EntityId { get; set; }

    /// <summary>
    /// Идентификаторы любых сохраняемых сущностей (должен использоваться с FavoriteTypes.Any)
    /// </summary>
    public long[] EntityIds { get; set; }

    /// <summary>
    /// Тип
    /// </summary>
    public FavoriteTypes Type { get; set; }
}
