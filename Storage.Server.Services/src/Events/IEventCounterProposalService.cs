using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Dal;

namespace Storage.Server.Services.Events;

/// <summary>
///     Представляет механизм работы встречных предложений о переносе встреч, полученных/отправленных пользователем
/// </summary>
public interface IEventCounterProposalService
{
    /// <summary>
    ///     Создает или обновляет встечное предложение о переносе встречи для интерактивного события
    /// </summary>
    /// <param name="interactiveUser">Идентификатор пользователя, отправившего встречное предложение</param>
    /// <param name="interactiveEventId">Идентификатор интерактивного события</param>
    /// <param name="request">Запрос с параметрами встречного предложения</param>
    void CreateOrUpdateCounterProposal(User interactiveUser, long interactiveEventId, CounterInvitationRequest request);

    /// <summary>
    ///     Обработка встречного предложения для интерактивного события
    /// </summary>
    /// <param name="eventDetail">Событие календаря с деталями</param>
    /// <param name="contactId">Идентификатор гостя события для которого обрабатывается встречное предложение</param>
    /// <param name="request">Запрос с параметрами встречного предложения</param>
    /// <param name="messageId">Идентификатор почтового сообщения с приглашением</param>
    /// <param name="sessionContext">Контекст сессии подключения</param>
    void ReceiveCounter(EventDetail eventDetail, long contactId, CounterInvitationRequest request, long messageId, ISessionContext sessionContext);

    /// <summary>
    ///     Принимает встречное предложение о переносе встречи в интерактивном событии
    /// </summary>
    /// <param name="eventId">Идентификатор интерактивного события</param>
    /// <param name="guestContactId">Идентификатор контакта гостя</param>
    /// <param name="interactiveUser">Пользователь подключенный к интерактивному событию</param>
    void AcceptCounterProposal(long eventId, long guestContactId, User interactiveUser);

    /// <summary>
    ///     Отклоняет встречное предложение о переносе встречи
    /// </summary>
    /// <param name="eventId">Идентификатор интерактивного события</param>
    /// <param name="guestContactId">Идентификатор контакта гостя</param>
    /// <param name="interactiveUser">Пользователь подключенный к интерактивному событию</param>
    void DeclineCounterProposal(long eventId, long guestContactId, User interactiveUser);

    /// <summary>
    ///     Обработка ответа о том, что встречное предложение было отклонено
    /// </summary>
    /// <param name="eventDetail">Событие календаря с деталями</param>
    /// <param name="user">Пользователь из приглашения</param>
    /// <param name="sessionContext">Контекст сессии подключения</param>
    void ReceiveDeclineCounter(EventDetail eventDetail, User user, ISessionContext sessionContext);
}
