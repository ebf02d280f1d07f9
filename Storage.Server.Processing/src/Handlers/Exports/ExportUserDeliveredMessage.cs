using System.Collections.Generic;
using Storage.Server.Contracts.Export;

namespace Storage.Server.Processing.Handlers.Exports;

/// <summary>
/// Сообщение, содержащее информацию об экспортированных пользователях.
/// </summary>
public sealed class ExportUserDeliveredMessage
{
    /// <summary>
    /// Коллекция уже преобразованных объектов <see cref="ExportUser"/>,<br/>
    /// которые ожидают отправки в RabbitMQ для дальнейшей доставки подписчикам.
    /// </summary>
    public List<ExportUser> Items{  get; set; }
}
