using System;
namespace Storage.Server.Dal.Events;

/// <summary>
/// Маска для получения сущности события с указанными полями
/// </summary>
[Flags]
public enum EventFields
{
    /// <summary>
    /// Только дата ответа
    /// </summary>
    ResponseTimestamp = 0,
    
    /// <summary>
    /// Только статус отправки
    /// </summary>
    ResponseSendStatus = 1 << 0,
    
    /// <summary>
    /// Статус отправки и дата его обновления
    /// </summary>
    ResponseSendStatusTimestamp = 1 << 1
}
