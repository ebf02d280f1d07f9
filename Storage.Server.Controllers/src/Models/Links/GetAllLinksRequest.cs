/*
 * Paged link query with an optional entity-type filter; Offset starts at 0 and Count at 30.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Controllers.Models.Links;

public sealed class GetAllLinksRequest
{
    public EntityTypes? Type { get; set; }

    #region Пагинация
    public int? Offset { get; set; } = 0;

    public int? Count { get; set; } = 30;
    #endregion
}
