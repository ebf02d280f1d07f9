// Stand-in for the outside library Bsa.Msa (not served by any package registry): starts the in-process bus
// with the host, so the container's message handlers are subscribed (and listening on their queues) before the
// first message, and closes it with the host.

using Bsa.Msa.RabbitMq.Core;
using Microsoft.Extensions.Hosting;

namespace Bsa.Msa.Autofac;

/// <summary>Subscribes the handlers when the host starts; stops delivery when it stops.</summary>
public sealed class BusHostedService : IHostedService
{
    private readonly BusManager _busManager;

    public BusHostedService(BusManager busManager)
    {
        _busManager = busManager;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _busManager.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Messages already queued get a short while to be handled before the bus closes.
        await _busManager.WaitForIdleAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        _busManager.Dispose();
    }
}
