/*
 * Keeps this process registered in a shared registry through the repository and takes part in
 * choosing a coordinator among processes. ExecuteAsync registers under a fresh key and checks the
 * coordinator. It then sends a heartbeat every five seconds, re-registering and raising
 * RegistrationReset when a heartbeat is refused. The coordinator check repeats at most every
 * twenty seconds. While _isCoordinator is set, the loop also checks other heartbeats and runs a
 * cleanup every twelve hours. A failed step disposes the session so the next tick opens a new one,
 * and registration is retried until it succeeds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Locks;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Services.Locks;

namespace Storage.Server.Services.Impl.Locks;

public sealed partial class ProcessRegistryService : IProcessRegistryService
{
    private readonly ProcessInfoParams _processInfoParams;
    private readonly IProcessRegistryRepository _repository;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger<ProcessRegistryService> _logger;

    /// <summary>
    /// Period of the tick loop in ExecuteAsync; each tick sends one heartbeat.
    /// </summary>
    private readonly TimeSpan _heartbeatTimeout = TimeSpan.FromSeconds(5);
    private readonly TimeSpan _gracePeriod = TimeSpan.FromSeconds(10);

    private ProcessInfo _processInfo;
    private bool _isCoordinator;
    private int _cnt;
    /// <summary>
    /// Passed to both coordinator repository calls as the window used to judge the current
    /// coordinator.
    /// </summary>
    private readonly TimeSpan _coordinatorHeartbeatTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// MinValue makes the first tick run the check; the startup check in ExecuteAsync does not set
    /// this field, so the first tick repeats it.
    /// </summary>
    private DateTime _lastCheckCoordinator = DateTime.MinValue;
    private DateTime _lastCheckHeartbeats = DateTime.MinValue;
    private DateTime _lastCleanup = DateTime.MinValue;

    public ProcessRegistryService(
        ProcessInfoParams processInfoParams,
        IProcessRegistryRepository repository,
        ISessionProvider sessionProvider,
        ILogger<ProcessRegistryService> logger
        )
    {
        _processInfoParams = processInfoParams;
        _repository = repository;
        _sessionProvider = sessionProvider;
        _logger = logger;
        // A key exists from construction, so ProcessId is readable before ExecuteAsync registers;
        // Registration replaces it.
        _processInfo = new ProcessInfo(Guid.NewGuid(), _processInfoParams.Type, _processInfoParams.Hostname, _processInfoParams.Pid);
    }

    /// <summary>
    /// Changes on every registration, so a value read earlier goes stale after a reset.
    /// </summary>
    public Guid ProcessId => _processInfo.Key;
    public event Action RegistrationReset;

    public async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var ctx = _sessionProvider.Get();
        try
        {
            var registered = false;
            try
            {
                Registration(ctx);
                // Set only after Add returns, so a throwing Add leaves it false and the loop
                // repeats the registration.
                registered = true;
                await CheckCoordinator(ctx).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Startup errors are retried on the following ticks with a fresh session.
                _logger.LogCritical(ex, "Unhandled exception");
                ctx?.Dispose();
                ctx = null;
            }

            using var timer = new PeriodicTimer(_heartbeatTimeout);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    // Replaces a session disposed by a failed startup or a failed previous tick.
                    ctx ??= _sessionProvider.Get();
                    if (!registered)
                    {
                        Registration(ctx);
                        registered = true;
                    }
                    // A false result leads to registering again under a new key, after which
                    // subscribers are notified.
                    if (!await _repository.HeartbeatAsync(_processInfo, ctx).ConfigureAwait(false))
                    {
                        Registration(ctx);
                        OnRegistrationReset();
                    }

                    // Local-time gate: with a five second tick and a twenty second window, the
                    // check runs about every fourth or fifth tick.
                    if (_lastCheckCoordinator < (DateTime.Now - TimeSpan.FromSeconds(20)))
                    {
                        await CheckCoordinator(ctx).ConfigureAwait(false);
                        _lastCheckCoordinator = DateTime.Now;
                    }

                    if (_isCoordinator)
                    {
                        if (_lastCheckHeartbeats < (DateTime.Now - TimeSpan.FromSeconds(20)))
                        {
                            await _repository.CheckHeartbeatAsync(ctx).ConfigureAwait(false);
                            _lastCheckHeartbeats = DateTime.Now;
                        }

                        // The cleanup is gated the same way but on a twelve hour window, and only
                        // while this instance is coordinator.
                        if (_lastCleanup < (DateTime.Now - TimeSpan.FromHours(12)))
                        {
                            await _repository.CleanupAsync(ctx).ConfigureAwait(false);
                            _lastCleanup = DateTime.Now;
                        }

                        OnCoordination();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogCritical(ex, "Unhandled exception");
                    ctx?.Dispose();
                    ctx = null;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Task cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Unhandled exception");
        }
        finally
        {
            // Disposes whichever session is current, including one opened by a later tick.
            ctx?.Dispose();
        }
    }

    private void Registration(ISessionContext ctx)
    {
        // Each call generates a new Guid, so every registration is added under a key not used
        // before.
        _processInfo = new ProcessInfo(Guid.NewGuid(), _processInfoParams.Type, _processInfoParams.Hostname, _processInfoParams.Pid);
        _repository.Add(_processInfo, ctx);
    }

    private async Task CheckCoordinator(ISessionContext ctx)
    {
        var res = await _repository.CheckCoordinatorAsync(_coordinatorHeartbeatTimeout, ctx).ConfigureAwait(false);
        // If the check of the current coordinator fails, a reset and election is attempted with
        // the same timeout.
        if (!res.Success)
            res = await _repository.ResetAndTryElectAsync(_coordinatorHeartbeatTimeout, ctx).ConfigureAwait(false);

        if (res is not null && res.Success)
        {
            // Only Processing processes call SetCoordinator, passing true when the returned key is
            // their own and false otherwise.
            if (res.Key != null && _processInfoParams.Type == ProcessType.Processing)
                SetCoordinator(res.Key == _processInfo.Key);
        }
    }


    private void OnRegistrationReset()
    {
        RegistrationReset?.Invoke();
    }
}
