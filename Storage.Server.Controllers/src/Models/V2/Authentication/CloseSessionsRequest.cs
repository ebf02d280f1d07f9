namespace Storage.Server.Controllers.Models.V2.Authentication;

/// <summary>
/// Closes sessions chosen by table id, by message broker connection id, or both.
/// </summary>
public class CloseSessionsRequest
{
    /// <summary>
    /// Идентификатор пользователя. Может быть не указано. В этом случае будут закрыты сессии текущего пользователя
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Идентификаторы сессий в таблице SecuritySession
    /// </summary>
    public List<long>? Ids { get; set; }

    /// <summary>
    /// Идентификаторы соединений с брокером сообщений
    /// </summary>
    public List<Guid>? ConnectionIds { get; set; }
}
