/*
 * Takes message ids to send, and has asynchronous start and stop methods that each take a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageSendingService
{
    void AddMessagesToSend(List<long> ids);

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
