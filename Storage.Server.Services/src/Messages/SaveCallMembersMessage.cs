using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Repositories;

namespace Storage.Server.Services.Messages;

/// <summary>
/// Сообщение о присоединении к звонку
/// </summary>
public sealed class SaveCallMembersMessage
{
    /// <summary>
    /// Идентификатор беседы
    /// </summary>
    public string GroupUid { get; set; }
    /// <summary>
    /// Jid пользователей
    /// </summary>
    public List<string> UserJids { get; set; }
    /// <summary>
    /// Список звонков
    /// </summary>
    public List<ChatCallInfo> Calls { get; set; }
    /// <summary>
    /// Статус запроса на создание звонка
    /// </summary>
    public CallRequestStates CallRequestState { get; set; }
}
