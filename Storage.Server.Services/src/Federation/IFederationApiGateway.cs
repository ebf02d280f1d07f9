using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Шлюз вызовов к Home-серверу пользователя.
    /// </summary>
    public interface IFederationApiGateway
    {
        /// <summary>
        /// Проверяет, является ли указанный Home-сервер текущим.
        /// </summary>
        Task<bool> IsLocalAsync(long? homeServerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Выполняет запрос к Home-серверу от имени пользователя.
        /// </summary>
        Task<T> GetAsync<T>(long userId, long homeServerId, string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// Определяет проксирование пользователя на сервер федерации.
        /// </summary>
        Task<FederationProxyResolution> ResolveProxyAsync(long userId, int customerId, long serverId,
            CancellationToken cancellationToken = default);
    }
}
