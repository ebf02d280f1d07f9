/*
 * Reports the host's state for monitoring: OS identity, status of the known services, disk usage
 * per mount, and RabbitMQ queue depths, and can purge a known queue. Service status comes from one
 * batched systemctl show call, and any entry still inactive is then matched against supervisorctl
 * programs and against processes read from /proc. Without systemd, only definitions that name
 * supervisor programs are reported. Services, disks and queues each keep a ten second CacheEntry,
 * refreshed under a semaphore or lock with a second freshness check so concurrent callers share
 * one load. OS info and processing endpoints are read once, lazily.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.Interfaces;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.Common.Services.Sources;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Msa.RabbitMq.Core.Monitoring;
using Bsa.Msa.RabbitMq.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.SystemMonitoring;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring
{
    /// <summary>
    /// Read only view of the host. Every external answer is cached briefly,
    /// so repeated polls do not start their own systemctl/RabbitMQ round trip.
    /// </summary>
    public sealed class SystemMonitoringService : ISystemMonitoringService, IDisposable
    {
        /// <summary>
        /// Base directory used both as the "application" disk role path and as the folder where a
        /// process assembly must exist to count as installed.
        /// </summary>
        private const string ApplicationRoot = "/opt/r7-office";
        /// <summary>
        /// Shared lifetime of all three caches: an entry built at time t is fresh until t plus ten
        /// seconds.
        /// </summary>
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds( 10 );
        /// <summary>
        /// Timeout for both external commands, systemctl and supervisorctl.
        /// </summary>
        private static readonly TimeSpan SystemctlTimeout = TimeSpan.FromSeconds( 5 );

        /// <summary>
        /// Inclusive thresholds read by GetLevel: exactly 85.0 is Warning and exactly 95.0 is
        /// Critical.
        /// </summary>
        public const double WarningPercent = 85;
        public const double CriticalPercent = 95;

        private readonly IRabbitMqSettings _rabbitMqSettings;
        private readonly IServiceUnitManager _serviceUnitManager;
        private readonly IProcessRunner _processRunner;
        private readonly ISingleRmqBus _bus;
        private readonly ILogger _logger;

        /// <summary>
        /// Both lazies run their reader on first access and keep that result for the lifetime of
        /// the service.
        /// </summary>
        private readonly Lazy<SystemOsInfo> _os;
        private readonly Lazy<IReadOnlyList<string>> _processingEndpoints;
        /// <summary>
        /// Guards creation of _monitor in GetMonitor and its disposal in Dispose.
        /// </summary>
        private readonly object _monitorSync = new object();

        private AmqpQueueMonitor _monitor;
        /// <summary>
        /// A null entry means nothing is loaded yet, or, for _queues, that a purge dropped the
        /// snapshot.
        /// </summary>
        private CacheEntry<IReadOnlyList<SystemServiceStatus>> _services;
        private CacheEntry<IReadOnlyList<SystemDiskInfo>> _disks;
        private CacheEntry<IReadOnlyList<QueueInfo>> _queues;
        private readonly SemaphoreSlim _servicesSync = new SemaphoreSlim( 1, 1 );
        private readonly SemaphoreSlim _queuesSync = new SemaphoreSlim( 1, 1 );
        private readonly object _disksSync = new object();

        public SystemMonitoringService( IRabbitMqSettings rabbitMqSettings, IServiceUnitManager serviceUnitManager, IProcessRunner processRunner, ISingleRmqBus bus, ILoggerFactory loggerFactory )
        {
            _rabbitMqSettings = rabbitMqSettings;
            _serviceUnitManager = serviceUnitManager;
            _processRunner = processRunner;
            _bus = bus;
            _logger = loggerFactory.CreateLogger< SystemMonitoringService >();
            _os = new Lazy< SystemOsInfo >( ReadOs );
            _processingEndpoints = new Lazy< IReadOnlyList< string > >( ReadProcessingEndpoints );
        }

        public SystemOsInfo GetOs()
        {
            return _os.Value;
        }

        public async Task< IReadOnlyList< SystemServiceStatus > > GetServicesAsync( CancellationToken cancellationToken = default( CancellationToken ) )
        {
            // The field is read once into a local so the freshness check and the returned value
            // come from the same entry even if another caller swaps the field.
            var cached = _services;
            if ( cached != null && cached.IsFresh )
                return cached.Value;

            await _servicesSync.WaitAsync( cancellationToken ).ConfigureAwait( false );
            try
            {
                // Checked again after the wait: a caller that queued behind a refresh returns that
                // result instead of running systemctl a second time.
                if ( _services != null && _services.IsFresh )
                    return _services.Value;

                var statuses = await LoadServicesAsync( cancellationToken ).ConfigureAwait( false );
                _services = new CacheEntry< IReadOnlyList< SystemServiceStatus > >( statuses );

                return statuses;
            }
            finally
            {
                // Released in finally so a failed or cancelled load does not block later callers;
                // the old entry stays, and the next call retries.
                _servicesSync.Release();
            }
        }

        private async Task< IReadOnlyList< SystemServiceStatus > > LoadServicesAsync( CancellationToken cancellationToken )
        {
            var os = GetOs();

            // With no systemd, ResolveStatus gets an empty dictionary, so each supervised
            // definition starts as Inactive under its first candidate unit; ApplySupervisor and
            // the process fallback may then replace it.
            if ( os.HasSystemd == false )
            {
                var supervised = SystemServiceCatalog.Definitions.Where( x => x.SupervisorPrograms != null ).ToList();
                var programs = await LoadSupervisorProgramsAsync( cancellationToken ).ConfigureAwait( false );

                return ApplyProcessFallback( supervised.Select( x => ApplySupervisor( ResolveStatus( x, SystemServiceCatalog.GetUnits( x, os.Family ), new Dictionary< string, SystemctlShowParser.UnitProperties >() ), x, programs ) ).ToList() );
            }

            // Pairs each definition with its unit names for this OS family; ResolveStatus and the
            // timeout path read Units[0], so they rely on each list holding at least one name.
            var candidates = SystemServiceCatalog.Definitions.Select( definition => new
            {
                Definition = definition,
                Units = SystemServiceCatalog.GetUnits( definition, os.Family )
            } ).ToList();

            // All units are asked for in one call, and -p restricts output to the properties the
            // parser reads.
            var arguments = new List< string >
            {
                "show",
                "--no-pager",
                "-p",
                "Id,LoadState,ActiveState,SubState,ActiveEnterTimestamp,MainPID"
            };
            // Names shared by several definitions are queried once, and each gets the ".service"
            // suffix, so a candidate x is passed as x.service.
            arguments.AddRange( candidates.SelectMany( x => x.Units ).
                Distinct( StringComparer.Ordinal ).Select( unit => unit + ".service" ) );

            var output = await _processRunner.RunAsync( "systemctl", arguments, SystemctlTimeout, cancellationToken ).ConfigureAwait( false );
            // No answer in time gives every definition the Unknown state under its first unit,
            // with no supervisor or process fallback.
            if ( output == null )
            {
                _logger.LogWarning( "systemctl show did not answer in {Timeout}", SystemctlTimeout );

                return candidates.Select( x => CreateStatus( x.Definition, x.Units[ 0 ], null ) ).ToList();
            }

            var units = SystemctlShowParser.Parse( output );
            var statuses = candidates.Select( x => ResolveStatus( x.Definition, x.Units, units ) ).ToList();

            // supervisorctl runs only when at least one definition with supervisor programs came
            // back Inactive; ApplySupervisor returns every other status unchanged.
            if ( statuses.Any( x => x.State == SystemServiceState.Inactive && SystemServiceCatalog.Definitions.Any( d => d.Key == x.Key && d.SupervisorPrograms != null ) ) )
            {
                var programs = await LoadSupervisorProgramsAsync( cancellationToken ).ConfigureAwait( false );
                statuses = statuses.Select( status => ApplySupervisor( status, SystemServiceCatalog.Definitions.First( d => d.Key == status.Key ), programs ) ).ToList();
            }

            return ApplyProcessFallback( statuses );
        }

        /// <summary>
        /// Last fallback for Inactive entries whose definition lists process assemblies; it runs
        /// only on Linux and only when such an entry exists, because it scans /proc.
        /// </summary>
        private IReadOnlyList< SystemServiceStatus > ApplyProcessFallback( IReadOnlyList< SystemServiceStatus > statuses )
        {
            var inactive = statuses.
                Where( x => x.State == SystemServiceState.Inactive &&
                    SystemServiceCatalog.Definitions.Any( d => d.Key == x.Key && d.ProcessAssemblies != null ) ).
                ToList();

            if ( inactive.Count == 0 || RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) == false )
                return statuses;

            // Statuses are built from the catalog definitions, so First finds the matching
            // definition for each key.
            var assemblies = inactive.SelectMany( x => SystemServiceCatalog.Definitions.First( d => d.Key == x.Key ).ProcessAssemblies );

            // The result is keyed by assembly name, which ApplyProcess looks up with TryGetValue.
            var processes = ProcessTableParser.Match( ReadProcesses(), assemblies );

            return statuses.Select( status => ApplyProcess(
                status,
                SystemServiceCatalog.Definitions.First( d => d.Key == status.Key ),
                processes,
                assembly => File.Exists( Path.Combine( ApplicationRoot, assembly ) ) ) ).ToList();
        }

        /// <summary>
        /// Builds a process list from /proc: numeric directories only, with the command line, start
        /// time and zombie flag for each.
        /// </summary>
        private static IReadOnlyList< ProcessTableParser.ProcessInfo > ReadProcesses()
        {
            // Boot time from /proc/stat is needed to turn a process's start ticks into a UTC time.
            var bootTime = ProcessTableParser.ParseBootTime( TryReadFile( "/proc/stat" ) );
            var processes = new List< ProcessTableParser.ProcessInfo >();

            IEnumerable< string > directories;
            try
            {
                // ToList forces the listing here, so errors while enumerating are caught by this
                // handler and yield an empty list.
                directories = Directory.EnumerateDirectories( "/proc" ).ToList();
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                return processes;
            }

            foreach ( var directory in directories )
            {
                // NumberStyles.None accepts only plain digits, so entries such as "self" or "sys"
                // are skipped.
                if ( int.TryParse( Path.GetFileName( directory ), NumberStyles.None, CultureInfo.InvariantCulture, out var pid ) == false )
                    continue;

                var args = ProcessTableParser.SplitCmdline( TryReadFile( directory + "/cmdline" ) );
                // Entries whose command line yields no arguments are left out, since they cannot
                // be matched to an assembly.
                if ( args.Count == 0 )
                    continue;

                var isZombie = false;
                DateTime? startedAt = null;
                // If stat cannot be parsed, the process is still listed, with no start time and
                // not marked as a zombie.
                if ( ProcessTableParser.TryParseStat( TryReadFile( directory + "/stat" ), out var state, out var startTicks ) )
                {
                    isZombie = state == 'Z';
                    startedAt = ProcessTableParser.GetStartUtc( bootTime, startTicks );
                }

                processes.Add( new ProcessTableParser.ProcessInfo
                {
                    Pid = pid,
                    Args = args,
                    StartUtc = startedAt,
                    IsZombie = isZombie
                } );
            }

            return processes;
        }

        /// <summary>
        /// Changes only Inactive statuses of definitions with process assemblies. Assemblies are
        /// tried in definition order: the first with a running process wins; otherwise the first
        /// installed one produces a synthetic stopped unit; otherwise the status is returned as
        /// given.
        /// </summary>
        public static SystemServiceStatus ApplyProcess( SystemServiceStatus status, SystemServiceCatalog.Definition definition,
            IReadOnlyDictionary< string, SystemctlShowParser.UnitProperties > processes, Func< string, bool > isInstalled )
        {
            if ( status.State != SystemServiceState.Inactive || definition.ProcessAssemblies == null )
                return status;

            // A null process table is treated as no match, so only the installed check remains.
            var running = definition.ProcessAssemblies
                .Select( assembly => processes != null && processes.TryGetValue( assembly, out var properties ) ? properties : null )
                .FirstOrDefault( x => x != null );
            if ( running != null )
                return CreateStatus( definition, running.Unit, running );

            var installed = definition.ProcessAssemblies.FirstOrDefault( isInstalled );
            if ( installed == null )
                return status;

            // For an installed assembly A the unit is "process:A", loaded, Inactive with sub state
            // "dead", and with no start time or PID.
            return CreateStatus( definition, "process:" + installed, new SystemctlShowParser.UnitProperties
            {
                Unit = "process:" + installed,
                IsLoaded = true,
                State = SystemServiceState.Inactive,
                SubState = "dead"
            } );
        }

        private async Task< IReadOnlyDictionary< string, SystemctlShowParser.UnitProperties > > LoadSupervisorProgramsAsync( CancellationToken cancellationToken )
        {
            // A missing answer is only logged at debug level; the null output still goes to the
            // parser together with the current UTC time.
            var output = await _processRunner.RunAsync( "supervisorctl", new[] { "status" }, SystemctlTimeout, cancellationToken ).ConfigureAwait( false );
            if ( output == null )
                _logger.LogDebug( "supervisorctl status is not available" );

            return SupervisorctlStatusParser.Parse( output, DateTime.UtcNow );
        }

        /// <summary>
        /// Same shape as ApplyProcess, but for supervisor programs: only an Inactive status with
        /// program names and a non-null program table can change, and the first listed program
        /// found in the table wins.
        /// </summary>
        public static SystemServiceStatus ApplySupervisor( SystemServiceStatus status, SystemServiceCatalog.Definition definition,
            IReadOnlyDictionary< string, SystemctlShowParser.UnitProperties > programs )
        {
            if ( status.State != SystemServiceState.Inactive || definition.SupervisorPrograms == null || programs == null )
                return status;

            var running = definition.SupervisorPrograms.
                Select( name => programs.TryGetValue( name, out var properties ) ? properties : null ).
                FirstOrDefault( x => x != null );
            if ( running != null )
                return CreateStatus( definition, running.Unit, running );

            return status;
        }

        /// <summary>
        /// Looks up each candidate unit and keeps only loaded ones. The order of preference is
        /// active and running, then Changing, then the first loaded unit in candidate order. For
        /// candidates [a, b] with a loaded but inactive and b active and running, b is chosen.
        /// </summary>
        public static SystemServiceStatus ResolveStatus( SystemServiceCatalog.Definition definition, IReadOnlyList< string > candidates,
            IReadOnlyDictionary< string, SystemctlShowParser.UnitProperties > units )
        {
            var found = candidates.
                Select( unit => units.TryGetValue( unit, out var properties ) ? properties : null ).
                Where( properties => properties?.IsLoaded == true ).
                ToList();

            var best = found.FirstOrDefault( x => x.State == SystemServiceState.Active && x.SubState == "running" ) ??
                found.FirstOrDefault( x => x.State == SystemServiceState.Changing ) ??
                found.FirstOrDefault();

            // No loaded candidate: report Inactive under the first candidate name, with no sub
            // state, time or PID.
            if ( best == null )
            {
                return new SystemServiceStatus
                {
                    Key = definition.Key,
                    Unit = candidates[ 0 ],
                    State = SystemServiceState.Inactive,
                    IsOptional = definition.IsOptional
                };
            }

            return CreateStatus( definition, best.Unit, best );
        }

        /// <summary>
        /// Null properties, as on a systemctl timeout, give the Unknown state and empty details.
        /// </summary>
        private static SystemServiceStatus CreateStatus( SystemServiceCatalog.Definition definition, string unit, SystemctlShowParser.UnitProperties properties )
        {
            return new SystemServiceStatus
            {
                Key = definition.Key,
                Unit = unit,
                State = properties?.State ?? SystemServiceState.Unknown,
                SubState = properties?.SubState,
                Since = properties?.Since,
                MainPid = properties?.MainPid,
                IsOptional = definition.IsOptional
            };
        }

        public IReadOnlyList< SystemDiskInfo > GetDisks()
        {
            // A plain lock is enough because loading is synchronous; concurrent callers block
            // until the single load finishes.
            lock ( _disksSync )
            {
                if ( _disks == null || _disks.IsFresh == false )
                    _disks = new CacheEntry< IReadOnlyList< SystemDiskInfo > >( LoadDisks() );

                return _disks.Value;
            }
        }

        private IReadOnlyList< SystemDiskInfo > LoadDisks()
        {
            // Off Linux, fixed and network drives are listed through DriveInfo, and no roles are
            // assigned.
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) == false )
                return LoadWindowsDisks();

            var mounts = MountInfoParser.Parse( TryReadFile( "/proc/self/mountinfo" ) );
            var result = new List< SystemDiskInfo >( mounts.Count );

            foreach ( var mount in mounts )
            {
                // Mounts that are not ready, report zero size, or throw while being read are
                // dropped by CreateDisk.
                var disk = CreateDisk( mount.MountPoint, mount.Device, mount.FileSystem );
                if ( disk != null )
                    result.Add( disk );
            }

            // Roles are assigned only after all mounts are known, because each role goes to the
            // most specific mount.
            AssignRoles( result, GetRolePaths( GetOs().Family ) );

            return result;
        }

        private static IReadOnlyList< SystemDiskInfo > LoadWindowsDisks()
        {
            return DriveInfo.GetDrives().
                Where( drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Network ).
                Select( drive => CreateDisk( drive.Name, drive.Name, null ) ).
                Where( disk => disk != null ).
                ToList();
        }

        /// <summary>
        /// Used space is total minus all free space, but the percentage compares used space with
        /// the space available to the user. For total 100, total free 10 and available 5: used is
        /// 90, and the percentage is 90 / 95, which is 94.7.
        /// </summary>
        private static SystemDiskInfo CreateDisk( string mountPoint, string device, string fileSystem )
        {
            try
            {
                var drive = new DriveInfo( mountPoint );
                if ( drive.IsReady == false || drive.TotalSize <= 0 )
                    return null;

                var total = drive.TotalSize;
                var available = drive.AvailableFreeSpace;
                var used = total - drive.TotalFreeSpace;
                var usedPercent = GetUsedPercent( used, available );

                return new SystemDiskInfo
                {
                    MountPoint = mountPoint,
                    Device = device,
                    FileSystem = fileSystem ?? drive.DriveFormat,
                    TotalBytes = total,
                    UsedBytes = used,
                    AvailableBytes = available,
                    UsedPercent = usedPercent,
                    Level = GetLevel( usedPercent )
                };
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException )
            {
                return null;
            }
        }

        /// <summary>
        /// A zero or negative size gives 0 instead of dividing by zero. The result is rounded to
        /// one decimal, so used 90 and available 5 give 94.7.
        /// </summary>
        public static double GetUsedPercent( long used, long available )
        {
            var size = used + available;

            return size <= 0 ? 0 : Math.Round( used * 100.0 / size, 1 );
        }

        /// <summary>
        /// Examples: 84.9 is Normal, 94.7 is Warning, 95.0 is Critical.
        /// </summary>
        public static DiskUsageLevel GetLevel( double usedPercent )
        {
            if ( usedPercent >= CriticalPercent )
                return DiskUsageLevel.Critical;

            return usedPercent >= WarningPercent ? DiskUsageLevel.Warning : DiskUsageLevel.Normal;
        }

        public static IReadOnlyDictionary< string, string > GetRolePaths( SystemOsFamily family )
        {
            // The RedHat and SuseLinux families keep PostgreSQL data under /var/lib/pgsql, and all
            // others under /var/lib/postgresql.
            var postgresData = family == SystemOsFamily.RedHat || family == SystemOsFamily.SuseLinux ? "/var/lib/pgsql" : "/var/lib/postgresql";

            return new Dictionary< string, string >
            {
                [ "application" ] = ApplicationRoot,
                [ "database" ] = postgresData,
                [ "rabbitmq" ] = "/var/lib/rabbitmq",
                [ "logs" ] = "/var/log",
                [ "temp" ] = Path.GetTempPath()
            };
        }

        /// <summary>
        /// Each role goes to at most one disk, the one whose mount point contains the role path and
        /// is longest. With mounts "/" and "/var", "/var/lib/rabbitmq" goes to "/var". A role that
        /// matches no disk is not assigned.
        /// </summary>
        public static void AssignRoles( IReadOnlyList< SystemDiskInfo > disks, IReadOnlyDictionary< string, string > rolePaths )
        {
            foreach ( var role in rolePaths )
            {
                disks.
                    Where( x => IsUnder( role.Value, x.MountPoint ) ).
                    OrderByDescending( x => x.MountPoint.Length ).
                    FirstOrDefault()?.
                    Roles.Add( role.Key );
            }
        }

        private static bool IsUnder( string path, string mountPoint )
        {
            if ( string.IsNullOrEmpty( path ) || string.IsNullOrEmpty( mountPoint ) )
                return false;

            // The root mount contains every absolute path.
            if ( mountPoint == "/" )
                return path.StartsWith( '/' );

            // Trailing slashes are trimmed on both sides, so a temp path "/tmp/" matches mount
            // "/tmp". The added "/" keeps "/variable" from counting as under "/var".
            var value = path.TrimEnd( '/' );

            return value == mountPoint || value.StartsWith( mountPoint.TrimEnd( '/' ) + "/", StringComparison.Ordinal );
        }

        public async Task< IReadOnlyList< SystemQueueInfo > > GetQueuesAsync( SystemQueueQuery query, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            // A null query is treated as the default query.
            if ( query == null )
                query = new SystemQueueQuery();

            var queues = await GetAllQueuesAsync( cancellationToken ).ConfigureAwait( false );

            return Filter( queues, query );
        }

        public static IReadOnlyList< SystemQueueInfo > Filter( IEnumerable< QueueInfo > queues, SystemQueueQuery query )
        {
            // Top is clamped, so 0 becomes 1 and 1000 becomes 500.
            var limit = Math.Clamp( query.Top, 1, 500 );
            IEnumerable< QueueInfo > result = queues;

            if ( string.IsNullOrWhiteSpace( query.NameContains ) == false )
            {
                var name = query.NameContains.Trim();
                // The filter text is trimmed and matched as a case-insensitive substring.
                result = result.Where( x => x.Name.Contains( name, StringComparison.OrdinalIgnoreCase ) );
            }

            if ( query.OnlyNotEmpty )
                result = result.Where( x => x.Messages > 0 );

            // Busiest queues come first, and equal counts are ordered by name so the output is
            // stable across calls.
            return result.
                OrderByDescending( x => x.Messages ).
                ThenBy( x => x.Name, StringComparer.Ordinal ).
                Take( limit ).
                Select( x => new SystemQueueInfo
                {
                    Name = x.Name,
                    VirtualHost = x.VirtualHost,
                    Messages = x.Messages,
                    MessagesReady = x.MessagesReady,
                    MessagesUnacknowledged = x.MessagesUnacknowledged,
                    Consumers = x.Consumers,
                    IsStalled = x.Messages > 0 && x.Consumers == 0
                } ).
                ToList();
        }

        /// <summary>
        /// Uses the same cache pattern as GetServicesAsync: a lock-free fresh read, then a
        /// semaphore and a second check.
        /// </summary>
        private async Task< IReadOnlyList< QueueInfo > > GetAllQueuesAsync( CancellationToken cancellationToken )
        {
            var cached = _queues;
            if ( cached != null && cached.IsFresh )
                return cached.Value;

            await _queuesSync.WaitAsync( cancellationToken ).ConfigureAwait( false );
            try
            {
                if ( _queues != null && _queues.IsFresh )
                    return _queues.Value;

                // Task.Run puts the monitor's construction and the start of its query on a pool
                // thread. Sorting here is irrelevant, because Filter sorts again.
                var queues = await Task.Run( () => GetMonitor().GetQueuesAsync(
                    new QueueQuery { SortBy = default( QueueSortField ), Descending = true }, cancellationToken ), cancellationToken ).ConfigureAwait( false );

                _queues = new CacheEntry< IReadOnlyList< QueueInfo > >( queues );

                return queues;
            }
            finally
            {
                _queuesSync.Release();
            }
        }

        public async Task< SystemQueuePurgeResult > PurgeQueueAsync( string name, string initiator, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            var result = new SystemQueuePurgeResult { Name = name };

            // Only names from GetQueueNames can be purged; a blank or unknown name returns
            // IsPurged false and MessagesBefore 0.
            if ( IsKnownQueue( GetQueueNames(), name ) == false )
                return result;

            var queues = await GetAllQueuesAsync( cancellationToken ).ConfigureAwait( false );
            // The count comes from the cached snapshot, which can be up to ten seconds old, hence
            // "about" in the log message; a queue missing from it reports 0.
            result.MessagesBefore = queues.FirstOrDefault( x => x.Name == name )?.Messages ?? 0;

            // The token only stops the purge from starting; once the purge is running it is not
            // cancelled.
            await Task.Run( () => _bus.Purge( name ), cancellationToken ).ConfigureAwait( false );

            // Dropping the snapshot makes the next queue read go back to RabbitMQ instead of
            // showing pre-purge counts.
            _queues = null;
            result.IsPurged = true;

            _logger.LogWarning( "RabbitMQ queue {Queue} purged by {Initiator}, about {Messages} messages removed", name, initiator, result.MessagesBefore );

            return result;
        }

        public static bool IsKnownQueue( IEnumerable< string > knownQueues, string name )
        {
            // The name must match exactly, with case.
            return string.IsNullOrWhiteSpace( name ) == false && knownQueues.Contains( name, StringComparer.Ordinal );
        }

        private AmqpQueueMonitor GetMonitor()
        {
            lock ( _monitorSync )
                return _monitor ?? ( _monitor = new AmqpQueueMonitor( _rabbitMqSettings, GetQueueNames ) );
        }

        private IEnumerable< string > GetQueueNames()
        {
            IEnumerable< string > endpoints = null;
            // Service endpoints are included only when the manager also implements
            // IServiceUnitController, and only for units of kind Service.
            if ( _serviceUnitManager is IServiceUnitController controller )
            {
                endpoints = controller.GetUnits().
                    Where( x => x.Kind == ServiceUnitKind.Service ).
                    Select( x => x.SubscriptionEndpoint );
            }

            return AmqpQueueMonitor.WithServiceQueues( ( endpoints ?? Enumerable.Empty< string >() ).Concat( _processingEndpoints.Value ) );
        }

        private IReadOnlyList< string > ReadProcessingEndpoints()
        {
            // The processing services.json is looked for in a sibling folder of this application's
            // base directory.
            var path = GetProcessingServicesPath( AppContext.BaseDirectory );
            if ( path == null )
            {
                _logger.LogInformation( "Processing services.json is not found next to {BaseDirectory}", AppContext.BaseDirectory );

                return Array.Empty< string >();
            }

            try
            {
                // The file is marked required, and its existence was already checked, so only read
                // or parse errors land in the handler below.
                var configuration = new ConfigurationBuilder().AddJsonFile( path, false ).Build();

                return ReadHandlerEndpoints( configuration );
            }
            catch ( Exception ex ) when ( ex is IOException || ex is FormatException || ex is InvalidDataException )
            {
                _logger.LogWarning( ex, "Can not read {Path}", path );

                return Array.Empty< string >();
            }
        }

        public static IReadOnlyList< string > ReadHandlerEndpoints( IConfiguration configuration )
        {
            // A file without a "services" section gives no endpoints rather than an error.
            if ( configuration.GetSection( "services" ).Exists() == false )
                return Array.Empty< string >();

            var settings = new ServicesSettings( configuration );

            // Endpoints are collected from every handler of every service, with blanks dropped and
            // duplicates removed by exact match.
            return settings.GetServices().
                SelectMany( service => service.GetHandlers() ).
                Select( handler => handler.SubscriptionEndpoint ).
                Where( endpoint => string.IsNullOrWhiteSpace( endpoint ) == false ).
                Distinct( StringComparer.Ordinal ).
                ToList();
        }

        /// <summary>
        /// For "/srv/app/Api/" the trimmed path's parent is "/srv/app".
        /// "/srv/app/Processing/services.json" is tried first, then the lower-case folder name,
        /// since file systems may be case-sensitive. Returns null when there is no parent or
        /// neither file exists.
        /// </summary>
        public static string GetProcessingServicesPath( string apiDirectory )
        {
            var parent = Directory.GetParent( apiDirectory.TrimEnd( '/', '\\' ) )?.FullName;
            if ( parent == null )
                return null;

            return new[] { "Processing", "processing" }.
                Select( name => Path.Combine( parent, name, "services.json" ) ).
                FirstOrDefault( File.Exists );
        }

        private SystemOsInfo ReadOs()
        {
            // On Linux, /usr/lib/os-release is read only when /etc/os-release is missing or
            // unreadable.
            var result = RuntimeInformation.IsOSPlatform( OSPlatform.Linux )
                ? OsReleaseParser.Parse( TryReadFile( "/etc/os-release" ) ?? TryReadFile( "/usr/lib/os-release" ) )
                : new SystemOsInfo { Family = RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ? SystemOsFamily.Windows : SystemOsFamily.Unknown, Name = RuntimeInformation.OSDescription };

            result.HostName = Environment.MachineName;
            // Counts as a container if either marker file exists or PID 1's cgroup path names a
            // container runtime.
            result.IsContainer = File.Exists( "/.dockerenv" ) || File.Exists( "/run/.containerenv" ) ||
                IsContainerCgroup( TryReadFile( "/proc/1/cgroup" ) );
            // The presence of this directory decides whether LoadServicesAsync queries systemctl
            // or only supervisorctl.
            result.HasSystemd = Directory.Exists( "/run/systemd/system" );

            return result;
        }

        public static bool IsContainerCgroup( string content )
        {
            if ( string.IsNullOrEmpty( content ) )
                return false;

            // A case-sensitive substring test; a line such as "0::/kubepods/x" returns true, and
            // null or empty content returns false.
            return new[] { "/docker", "/kubepods", "/lxc", "containerd" }.Any( marker => content.Contains( marker, StringComparison.Ordinal ) );
        }

        /// <summary>
        /// Returns null for a missing or unreadable file, so callers and parsers must accept null;
        /// other exceptions propagate.
        /// </summary>
        private static string TryReadFile( string path )
        {
            try
            {
                return File.Exists( path ) ? File.ReadAllText( path ) : null;
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                return null;
            }
        }

        public void Dispose()
        {
            // The monitor is disposed under the same lock that creates it, so GetMonitor cannot
            // hand out an instance while it is being disposed.
            lock ( _monitorSync )
            {
                _monitor?.Dispose();
                _monitor = null;
            }

            _servicesSync.Dispose();
            _queuesSync.Dispose();
        }

        /// <summary>
        /// Immutable snapshot: the expiry is fixed when the entry is built and is never extended.
        /// </summary>
        private sealed class CacheEntry< T >
        {
            private readonly DateTime _expiresAt;

            public CacheEntry( T value )
            {
                Value = value;
                _expiresAt = DateTime.UtcNow + CacheLifetime;
            }

            public T Value { get; }

            /// <summary>
            /// Strict comparison: at exactly the expiry instant the entry is already stale.
            /// </summary>
            public bool IsFresh => DateTime.UtcNow < _expiresAt;
        }
    }
}
