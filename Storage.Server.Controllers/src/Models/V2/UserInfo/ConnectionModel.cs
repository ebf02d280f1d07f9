/*
 * Describes one client connection: its application, source, client type, name and version, OS,
 * platform, protocols and lifetime timestamps, plus flags for whether it is the current connection
 * and whether it can be closed. ConnectionApplicationModel supplies the application's int Id, Key
 * and Name.
 */
using System;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class ConnectionModel
    {
        public ConnectionApplicationModel Application { get; set; }
        /// <summary>
        /// Nullable, so a connection can be returned without a Guid.
        /// </summary>
        public Guid? ConnectionId { get; set; }
        public AccessTokenSource Source { get; set; }
        public ConnectionClientType ClientType { get; set; }
        public string ClientName { get; set; }
        public string ClientVersion { get; set; }
        public string Os { get; set; }
        public DeviceKindType Platform { get; set; }
        public ConnectionProtocol Protocols { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? AbsoluteExpiresAt { get; set; }
        public bool IsCurrent { get; set; }
        public bool CanClose { get; set; }
        
        public long Id { get; set; }
        
        public string SystemName { get; set; }
        
        public string Ip { get; set; }
        
        public DateTime Date { get; set; }
        /// <summary>
        /// Nullable, unlike IsCurrent and CanClose, so it can be left unset instead of defaulting
        /// to false.
        /// </summary>
        public bool? IsOwner { get; set; }
    }

    public sealed class ConnectionApplicationModel
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
