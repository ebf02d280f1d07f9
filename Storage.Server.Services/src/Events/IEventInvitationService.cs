using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Events;

/// <summary>
///     Представляет механизм работы с приглашениями из почтовых сообщений
///     Принятые приглашения попадают в графу Приглашения данного сервиса /modules/calendar/invitations
///     непринятые/отклоненные/приоритетные отклоненные записываются в /modules/calendar/invitationsold
///     Подключение к данным осуществяется с помощью EventInvitationInfo
/// </summary>
public interface IEventInvitationService
{
    /// <summary>
    /// user may be null; calDavBody is the raw calendar text of the message.
    /// </summary>
    void ProcessCalendarObject(EmailMessage message, User? user, string calDavBody);

    /// <summary>
    ///     Принять приглашение почтового сообщения через текущую учетную запись и отправить ответ отправителю
    /// </summary>
    /// <param name="currentUser">Текущий пользователь</param>
    /// <param name="messageId">Идентификатор почтового сообщения с приглашением</param>
    void Accept(User currentUser, long messageId);

    /// <summary>
    ///     Отклонить приглашение почтового сообщения через текущую учетную запись и отправить ответ отправителю
    /// </summary>
    /// <param name="currentUser">Текущий пользователь</param>
    /// <param name="messageId">Идентификатор почтового сообщения с приглашением</param>
    void Decline(User currentUser, long messageId);

    /// <summary>
    ///     Приоритетно отклонить приглашение почтового сообщения через текущую учетную запись и отправить ответ отправителю
    /// </summary>
    /// <remarks>
    ///     Приоритетный отказ запикывается в /modules/calendar/iinvitationsold
    /// </remarks>
    /// <param name="currentUser">Текущий пользователь</param>
    /// <param name="messageId">Идентификатор почтового сообщения с приглашением</param>
    void Tentative(User currentUser, long messageId);

    /// <summary>
    ///     Получить данные события, связанного с почтовым сообщением
    /// </summary>
    /// <param name="messageId">Идентификатор почтового сообщения с приглашением</param>
    /// <param name="user">Текущий пользователь</param>
    MessageLinkedEventModel GetEventDetail(long messageId, User user);
}
