using DevGroup.iCalendar;
using MimeKit;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Построитель мима сообщений из стоража
/// </summary>
public interface IMimeMessageBuilder
{
    /// <summary>
    /// Создать мим сообщение
    /// </summary>
    /// <param name="message">сообщение внутренее</param>
    /// <param name="user">user</param>
    /// <returns>мим сообщение</returns>
    MimeMessage ToMimeMessage(EmailMessage message, User user);
    /// <summary>
    /// Создать мим сообщение
    /// </summary>
    /// <param name="message">сообщение внутреннее</param>
    /// <returns>мим сообщение</returns>
    MimeMessage ToMimeMessage(EmailMessage message);

    /// <summary>
    /// Создать мин письмо
    /// </summary>
    /// <returns>мим-сообщение</returns>
    MimeMessage Create(
        string subject,
        string plainText,
        string htmlText,
        MailboxAddress from,
        List<MailboxAddress> to,
        CalendarDav calendar = null);

    /// <summary>
    /// Создать мин письмо
    /// </summary>
    /// <returns>мим-сообщение</returns>
    MimeMessage Create(
        string subject,
        string plainText,
        string htmlText,
        MailboxAddress from,
        MailboxAddress to,
        CalendarDav calendar = null);

    /// <summary>
    /// MessageToString and StringToMessage form a round trip, for storing a message as text and
    /// reading it back.
    /// </summary>
    string MessageToString(MimeMessage message);

    MimeMessage StringToMessage(string text);
}
