/*
 * Hosts the process registry service's long-running work as a background service: the host calls
 * ExecuteAsync once at startup, which passes the stopping token through and awaits the service,
 * logging the start, a graceful stop or a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Impl.Locks;

namespace Storage.HostBase;

public sealed class ProcessRegistryServiceHost : BackgroundService
{
    private readonly ILogger<ProcessRegistryServiceHost> _logger;
    private readonly ProcessRegistryService _processRegistryService;
    
    public ProcessRegistryServiceHost(ProcessRegistryService processRegistryService,
        ILogger<ProcessRegistryServiceHost> logger)
    {
        _logger = logger;
        _processRegistryService = processRegistryService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("HostedService запущен");
        
        try
        {
            await _processRegistryService.ExecuteAsync(stoppingToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Cancellation counts as a normal stop only when the host's own token was signalled;
            // any other cancellation goes to the general handler below.
            _logger.LogInformation("HostedService остановлен");
        }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so the registry work stays stopped while the host
            // keeps running.
            _logger.LogError(ex, "Ошибка в HostedService");
        }
    }
}
