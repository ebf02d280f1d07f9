using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Запрос на предоставление доступа к почтовому ящику
/// </summary>
public sealed class ShareEmailRequest
{
    /// <summary>
    /// Идентификатор ящика (UserEmail), к которому предоставляется доступ.
    /// </summary>
    public long UserEmailId { get; set; }

    /// <summary>
    /// Пользователи, которым предоставляется доступ.
    /// </summary>
    public List<long> UserIds { get; set; }

    /// <summary>
    /// Предоставляемое право.
    /// </summary>
    public AccessType AccessType { get; set; }

    /// <summary>
    /// Пользователь, предоставляющий доступ; контроллер берёт его из сессии.
    /// </summary>
    public User User { get; set; }
}
