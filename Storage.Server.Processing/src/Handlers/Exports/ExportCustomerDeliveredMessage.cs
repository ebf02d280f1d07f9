using System.Collections.Generic;
using Storage.Server.Contracts.Export;

namespace Storage.Server.Processing.Handlers.Exports;

/// <summary>
/// Сообщение, содержащее информацию об экспортированных клиентах.
/// </summary>
public sealed class ExportCustomerDeliveredMessage
{
    /// <summary>
    /// Коллекция уже преобразованных объектов <see cref="ExportCustomer"/>,<br/>
    /// которые ожидают отправки в RabbitMQ для дальнейшей доставки подписчикам.
    /// </summary>
    public List<ExportCustomer> Items{  get; set; }
}
