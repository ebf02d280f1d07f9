using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <summary>
/// The server services that <see cref="SystemMonitoringService"/> reports: each with its key, the
/// systemd units it may run under (per OS family where the packages name them differently), the
/// supervisor programs and the application assemblies (relative to the application root) by which
/// it is found when systemd does not know it.
/// </summary>
public static class SystemServiceCatalog
{
    public sealed class Definition
    {
        /// <summary>
        /// Key of the service, reported as <see cref="SystemServiceStatus.Key"/>.
        /// </summary>
        public required string Key { get; init; }

        /// <summary>
        /// Candidate systemd units (without ".service"), in order of preference; never empty.
        /// </summary>
        public required IReadOnlyList<string> Units { get; init; }

        /// <summary>
        /// Units used instead of <see cref="Units"/> on the OS families listed here.
        /// </summary>
        public IReadOnlyDictionary<SystemOsFamily, IReadOnlyList<string>>? FamilyUnits { get; init; }

        /// <summary>
        /// supervisorctl program names; null when the service is not run by supervisor.
        /// </summary>
        public IReadOnlyList<string>? SupervisorPrograms { get; init; }

        /// <summary>
        /// Assemblies of the application (paths under the application root) whose process is the
        /// service; null for services that are no part of the application.
        /// </summary>
        public IReadOnlyList<string>? ProcessAssemblies { get; init; }

        /// <summary>
        /// The service need not run on every installation.
        /// </summary>
        public bool IsOptional { get; init; }
    }

    private static readonly IReadOnlyList<string> RedHatPostgresUnits =
        new[] { "postgresql", "postgresql-17", "postgresql-16", "postgresql-15", "postgresql-14" };

    /// <summary>
    /// The application itself (this build's host assembly), its database and its message broker:
    /// the roles <see cref="SystemMonitoringService.GetRolePaths"/> names.
    /// </summary>
    public static readonly IReadOnlyList<Definition> Definitions = new[]
    {
        new Definition
        {
            Key = "application",
            Units = new[] { "storage-server" },
            SupervisorPrograms = new[] { "storage-server" },
            ProcessAssemblies = new[] { "Storage.Server.Host.dll" }
        },
        new Definition
        {
            Key = "database",
            // Debian packages run each cluster as postgresql@VERSION-main under the "postgresql"
            // wrapper; Red Hat-like packages name the unit after the version.
            Units = new[] { "postgresql", "postgresql@17-main", "postgresql@16-main", "postgresql@15-main", "postgresql@14-main" },
            FamilyUnits = new Dictionary<SystemOsFamily, IReadOnlyList<string>>
            {
                [SystemOsFamily.RedHat] = RedHatPostgresUnits,
                [SystemOsFamily.RedOs] = RedHatPostgresUnits,
                [SystemOsFamily.SuseLinux] = new[] { "postgresql" },
                [SystemOsFamily.Alt] = new[] { "postgresql" }
            },
            // The database may sit on another server.
            IsOptional = true
        },
        new Definition
        {
            Key = "rabbitmq",
            Units = new[] { "rabbitmq-server", "rabbitmq" },
            SupervisorPrograms = new[] { "rabbitmq", "rabbitmq-server" }
        }
    };

    /// <summary>
    /// The candidate units of the service on the given OS family; never empty.
    /// </summary>
    public static IReadOnlyList<string> GetUnits(Definition definition, SystemOsFamily family)
    {
        if (definition.FamilyUnits != null && definition.FamilyUnits.TryGetValue(family, out var units) && units.Count > 0)
            return units;

        return definition.Units;
    }
}
