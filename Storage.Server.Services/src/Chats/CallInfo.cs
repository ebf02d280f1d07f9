using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Services.Chats;

/// <summary>
/// Данные о звонке
/// </summary>
public class CallInfo
{
    /// <summary>
    /// Идентификатор группы
    /// </summary>
    public string GroupUid { get; set; }
    /// <summary>
    /// Идентификатор звонка
    /// </summary>
    public string CallUid { get; set; }
    /// <summary>
    /// Тип звонка
    /// </summary>
    public CallChatTypes Type { get; set; }
    /// <summary>
    /// Время начала звонка
    /// </summary>
    public DateTime Start { get; set; }
    /// <summary>
    /// Время окончания звонка
    /// </summary>
    public DateTime? End { get; set; }
    /// <summary>
    /// Продолжительность звонка в секундах
    /// </summary>
    public int Duration { get; set; }
    /// <summary>
    /// Jid инициатора
    /// </summary>
    public string OwnerJid { get; set; }
    /// <summary>
    /// Jid участников
    /// </summary>
    public List<string> Members { get; set; }
}
