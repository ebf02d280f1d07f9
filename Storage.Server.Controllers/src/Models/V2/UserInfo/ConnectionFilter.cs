using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    /// <summary>
    /// Null filter values do not narrow the list of connections.
    /// </summary>
    public sealed class ConnectionFilter
    {
        /// <summary>
        /// Фильтр по источнику
        /// </summary>
        public AccessTokenSource? Source { get; set; }
        
        /// <summary>
        /// Фильтр по платформе
        /// </summary>
        public DeviceKindType? Platform { get; set; }
        
        public ConnectionProtocol? Protocol { get; set; }
        
        /// <summary>
        /// Пропуск
        /// </summary>
        public int Offset { get; set; }
        
        /// <summary>
        /// Кол-во записей запрашиваемых
        /// </summary>
        public int? Limit { get; set; }
    }
}
