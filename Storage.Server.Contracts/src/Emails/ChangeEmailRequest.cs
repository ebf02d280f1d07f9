using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Запрос на смену электронного ящика
/// </summary>
public sealed class ChangeEmailRequest
{
    /// <summary>
    /// Идентификатор ящика.
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Новый почтовый ящик.
    /// </summary>
    public string NewEmail { get; set; }
}
