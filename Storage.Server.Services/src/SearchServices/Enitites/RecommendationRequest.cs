using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Services.SearchServices.Enitites;

/// <summary>
/// Запрос поиска рекомендованных пользователей
/// </summary>
public class RecommendationRequest : QueryPaging
{
    /// <summary>
    /// Only the paging values are copied from the request. OwnerId stays 0 until it is set
    /// explicitly, and a null request throws.
    /// </summary>
    public RecommendationRequest(QueryPaging request)
    {
        // Copying the values keeps the new request independent of later changes to the source
        // object's paging.
        Offset = request.Offset;
        PageSize = request.PageSize;
    }

    /// <summary>
    /// Идентификатор владельца запроса
    /// </summary>
    public long OwnerId { get; set; }
}
