using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
///     Сообщение о новых письмах (индикатор в правом верхнем углу)
/// </summary>
public sealed class EmailBellNotificationMessage
{
    /// <summary>
    ///     Отправляется только 10 последних писем
    /// </summary>
    public List<EmailMessage> Items { get; set; }
}
