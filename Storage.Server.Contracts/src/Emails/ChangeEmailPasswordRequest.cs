using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Запрос на смену пароля почтового ящика.
/// </summary>
public sealed class ChangeEmailPasswordRequest
{
    /// <summary>
    /// Идентификатор почтового ящика.
    /// </summary>
    public long EmailId { get; set; }
    
    /// <summary>
    /// Старый пароль;
    /// </summary>
    public string Password { get; set; }
    
    /// <summary>
    /// Новый пароль.
    /// </summary>
    public string NewPassword { get; set; }
}
