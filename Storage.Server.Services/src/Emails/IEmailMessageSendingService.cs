using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Абстракция для получения и работы с отложенными задачами отпраки писем.<br/>
/// </summary>
public interface IEmailMessageSendingService
{
    /// <summary>
    /// Queues messages for sending by id.
    /// </summary>
    void AddMessagesToSend(List<long> ids);
    /// <summary>
    /// StartAsync and StopAsync have the same shape as the .NET hosted service methods.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
