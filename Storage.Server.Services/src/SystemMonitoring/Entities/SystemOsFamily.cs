namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Unknown at 0 covers any OS not listed and is the default.
    /// </summary>
    public enum SystemOsFamily
    {
        Unknown,
        Debian,
        Ubuntu,
        Astra,
        Alt,
        RedOs,
        Windows,
        /// <summary>Red Hat family (RHEL, CentOS, Rocky ...), named by 004 SystemMonitoringService (PostgreSQL data under /var/lib/pgsql); next value, 7.</summary>
        RedHat,
        /// <summary>SUSE Linux, named by 004 SystemMonitoringService (PostgreSQL data under /var/lib/pgsql); next value, 8.</summary>
        SuseLinux
    }
}
