using System;

namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// State of one server service (systemd unit or supervised process).
    /// </summary>
    public sealed class SystemServiceStatus
    {
        /// <summary>
        /// Service key in the catalogue.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Unit or process name it was found under.
        /// </summary>
        public string Unit { get; set; }
        public SystemServiceState State { get; set; }
        public string SubState { get; set; }
        /// <summary>
        /// When the service entered its state (UTC).
        /// </summary>
        public DateTime? Since { get; set; }
        public int? MainPid { get; set; }
        /// <summary>
        /// The service need not run on every installation.
        /// </summary>
        public bool IsOptional { get; set; }
    }
}
