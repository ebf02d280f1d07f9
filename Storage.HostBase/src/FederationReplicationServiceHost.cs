/*
 * Hosts FederationReplicationService as a generic-host background task: the host's stopping token
 * goes straight to the service's own ExecuteAsync, and this wrapper adds only start, stop and
 * failure logging.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Impl.Federation;

namespace Storage.HostBase;

public sealed class FederationReplicationServiceHost : BackgroundService
{
    private readonly FederationReplicationService _service;
    private readonly ILogger<FederationReplicationServiceHost> _logger;

    public FederationReplicationServiceHost(FederationReplicationService service, ILogger<FederationReplicationServiceHost> logger)
    {
        _service = service;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("FederationReplicationServiceHost запущен");
        try
        {
            await _service.ExecuteAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Reached only when host shutdown caused the cancellation; an
            // OperationCanceledException thrown while the token is still live falls to the error
            // branch.
            _logger.LogInformation("FederationReplicationServiceHost остановлен");
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so ExecuteAsync completes normally and the
            // host keeps running while replication stays stopped; nothing here restarts it.
            _logger.LogError(ex, "Ошибка в FederationReplicationServiceHost");
        }
    }
}
