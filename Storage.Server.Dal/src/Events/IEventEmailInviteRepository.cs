using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Links between events and the email messages carrying their invitations.
/// </summary>
public interface IEventEmailInviteRepository
{
    /// <summary>
    /// Сохранение записи
    /// </summary>
    /// <param name="item">Запись о связи события и электронного сообщения</param>
    void Insert(EventEmailInvite item, ISessionContext sessionContext);

    /// <summary>
    /// Получование записи с аписанием
    /// </summary>
    /// <param name="ownerId">Получатель</param>
    /// <param name="uid">Уникальный идентификатор события</param>
    /// <returns>Запись</returns>
    EventEmailInvite? GetLastInvite(long ownerId, string uid);

    /// <summary>
    /// Получение записи по идентификатору сообщения
    /// </summary>
    /// <param name="messageId">Идентификатора сообщения</param>
    /// <param name="sessionContext">Сессия</param>
    /// <returns>Запись</returns>
    EventEmailInvite GetInviteByMessage(long messageId, ISessionContext sessionContext);

    /// <summary>
    /// Получиня записи по идентификатору события
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <returns>Запись</returns>
    EventEmailInvite GetInviteByEvent(long eventId);

    /// <summary>
    /// Установка статуса Устарело у сообщений события
    /// </summary>
    /// <param name="ownerId">Владелец приглашения</param>
    /// <param name="uid">Uid события</param>
    /// <param name="beforeSequence">Sequence события</param>
    void MarkAsOutdated(long ownerId, string uid, int beforeSequence);

    /// <summary>
    /// Установка состояния письма
    /// </summary>
    /// <param name="messageId">Идентификатор письма</param>
    /// <param name="state">Состояние</param>
    /// <param name="sessionContext">Сессия</param>
    void SetState(long messageId, int state, ISessionContext sessionContext);

    /// <summary>
    /// Информация о связанном с сообщением событии  
    /// </summary>
    /// <param name="messageId">Идентификатор письма</param>
    /// <param name="ownerId">Владелец настроек почты</param>
    /// <param name="sessionContext">Сессия</param>
    /// <returns>Информация о событии</returns>
    MessageLinkedEventInfo GetMessageLinkedEventInfo(long messageId, long ownerId, ISessionContext sessionContext);
}
