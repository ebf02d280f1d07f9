namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
/// Контракт запроса на создание заметки "заблокированный письма адрес".
/// </summary>
public sealed class EmailBlockedSenderRequest
{
    /// <summary>
    /// Email для блокировки.
    /// </summary>
    public string Email { get; set; }
}
