using Storage.Server.Contracts.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Sends read receipts for stored messages.
/// </summary>
public interface IEmailReadReceiptService
{
    /// <summary>
    /// Отправляет MDN (Disposition-Notification-To) на IMAP-сервере, через который
    /// доставлено письмо. Уведомление уходит отправителю исходного письма.
    /// </summary>
    /// <param name="messageId">Идентификатор сообщения в БД</param>
    /// <param name="user">Текущий пользователь</param>
    /// <returns>true — письмо отправлено; false — запрос отклонён сервером</returns>
    Task<bool> SendReadReceiptAsync(long messageId, User user, CancellationToken ct = default);
}
