namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
/// Контракт ответа по заблокированному адресу.
/// Содержит информацию о заблокированном отправителе писем.
/// </summary>
public sealed class EmailBlockedSenderResponse
{
    /// <summary>
    /// Blocked sender entry; ContactId and UserId are null when the address matches no contact or
    /// user.
    /// </summary>
    public long Id { get; set; }
    public string Email { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Name { get; set; }
    public long? ContactId { get; set; }
    public long? UserId { get; set; }
    public bool HasAvatar { get; set; }
}
