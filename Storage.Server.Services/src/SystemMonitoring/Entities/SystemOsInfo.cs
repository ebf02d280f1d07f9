namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Operating system of the server.
    /// </summary>
    public sealed class SystemOsInfo
    {
        public SystemOsFamily Family { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string HostName { get; set; }
        /// <summary>
        /// The server runs in a container (Docker, Podman).
        /// </summary>
        public bool IsContainer { get; set; }
        /// <summary>
        /// Services are run by systemd.
        /// </summary>
        public bool HasSystemd { get; set; }
    }
}
