// Stand-in for the outside library Bsa.Msa (not served by any package registry): runs the project's commands
// (ICommand) on the schedule the "services" configuration gives them, each run in a lifetime scope of its own
// with the command's settings.

using System.Reflection;
using Autofac;
using Autofac.Core;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bsa.Msa.Common.Services.Commands;

/// <summary>
/// Hosted service that runs each configured command (see <see cref="CommandSettings"/> for the schedule
/// attributes). A command is created from the container for every run (types not registered are built by
/// Autofac all the same), gets its <see cref="ISettings"/>, runs on a worker thread and is disposed with its
/// scope. A failing run is logged and the schedule goes on; runs of one command never overlap.
/// </summary>
public sealed class CommandScheduler : BackgroundService
{
    private readonly ILifetimeScope _scope;
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    public CommandScheduler(ILifetimeScope scope)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _configuration = scope.ResolveOptional<IConfiguration>() ?? MsaConfiguration.Current;
        _logger = (ILogger)scope.ResolveOptional<ILoggerFactory>()?.CreateLogger<CommandScheduler>() ?? NullLogger.Instance;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        var commands = new ServicesSettings(_configuration).GetCommands().Where(x => x.Enabled).ToList();
        var loops = new List<Task>();
        foreach (var settings in commands)
        {
            var type = FindCommandType(settings);
            if (type == null)
            {
                _logger.LogWarning("Command type {Type} is not found, it is not scheduled", settings.Type);
                continue;
            }

            _logger.LogInformation("Command {Command} scheduled (interval {Interval}, time {Time}, days {Days})",
                type.FullName, settings.Interval, settings.TimeOfDay, settings.GetAttribute("days"));
            loops.Add(RunScheduleAsync(type, settings, stoppingToken));
        }

        await Task.WhenAll(loops).ConfigureAwait(false);
    }

    /// <summary>Runs the command once now, as a scheduled run does; false when the run failed.</summary>
    public bool Run(Type commandType, ISettings settings)
    {
        ArgumentNullException.ThrowIfNull(commandType);
        settings ??= new CommandSettings(commandType.FullName);
        try
        {
            var service = new TypedService(commandType);
            using var scope = _scope.ComponentRegistry.IsRegistered(service)
                ? _scope.BeginLifetimeScope()
                : _scope.BeginLifetimeScope(builder => builder.RegisterType(commandType).AsSelf());
            var command = (ICommand)scope.Resolve(commandType, new TypedParameter(typeof(ISettings), settings));
            _logger.LogInformation("Command {Command} started", commandType.FullName);
            command.Execute();
            _logger.LogInformation("Command {Command} finished", commandType.FullName);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Command {Command} failed: {Error}", commandType.FullName, exception.Message);
            return false;
        }
    }

    private async Task RunScheduleAsync(Type type, CommandSettings settings, CancellationToken stoppingToken)
    {
        try
        {
            var interval = settings.Interval;
            var time = settings.TimeOfDay;
            if (settings.RunOnStart || (interval == null && time == null))
            {
                await RunOnWorkerAsync(type, settings, stoppingToken).ConfigureAwait(false);
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.Now;
                var next = NextRun(now, interval, time, settings);
                if (next == null)
                {
                    return;
                }

                await Task.Delay(next.Value - now, stoppingToken).ConfigureAwait(false);
                if (settings.RunsOn(DateTime.Now.DayOfWeek))
                {
                    await RunOnWorkerAsync(type, settings, stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private Task RunOnWorkerAsync(Type type, CommandSettings settings, CancellationToken stoppingToken) =>
        Task.Run(() => Run(type, settings), stoppingToken);

    /// <summary>
    /// The next run after <paramref name="now"/>: after the interval, or at the next time of day whose day the
    /// "days" mask allows. Null when the command has neither (it ran once, at start).
    /// </summary>
    public static DateTime? NextRun(DateTime now, TimeSpan? interval, TimeSpan? timeOfDay, CommandSettings settings)
    {
        if (interval.HasValue)
        {
            return now + interval.Value;
        }

        if (!timeOfDay.HasValue)
        {
            return null;
        }

        var candidate = now.Date + timeOfDay.Value;
        if (candidate <= now)
        {
            candidate = candidate.AddDays(1);
        }

        for (var i = 0; i < 7 && !settings.RunsOn(candidate.DayOfWeek); i++)
        {
            candidate = candidate.AddDays(1);
        }

        return candidate;
    }

    private static Type FindCommandType(CommandSettings settings)
    {
        var name = settings.Type?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var direct = Type.GetType(name, throwOnError: false);
        if (direct != null && typeof(ICommand).IsAssignableFrom(direct))
        {
            return direct;
        }

        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(x => !x.IsDynamic)
            .SelectMany(GetTypes)
            .FirstOrDefault(x => x.IsClass && !x.IsAbstract && typeof(ICommand).IsAssignableFrom(x) && settings.IsFor(x));
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(x => x != null);
        }
    }
}
