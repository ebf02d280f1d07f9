using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Вызовы к API другого сервера федерации.
    /// </summary>
    public interface IFederationApiClient
    {
        /// <summary>
        /// Возвращает изменения с Id больше sinceId.
        /// </summary>
        Task<FederationChangesResponseDto> GetChangesAsync(string endpoint, string serviceKey, long sinceId, int limit, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает снимок одной удалённой записи.
        /// </summary>
        Task<FederationEntitySnapshotDto> GetEntityAsync(string endpoint, string serviceKey, short entityType, Guid uid, Guid? homeUid = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает страницу снимка сущностей указанного типа после afterId.
        /// </summary>
        Task<FederationSnapshotResponseDto> GetSnapshotAsync(string endpoint, string serviceKey, short entityType, long afterId, int limit, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает пакет страниц снимка одним вызовом.
        /// </summary>
        Task<FederationSnapshotBatchDto> GetSnapshotBatchAsync(string endpoint, string serviceKey, short entityType, long afterId, int limit, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает аватар пользователя по его Uid.
        /// </summary>
        Task<byte[]> GetAvatarAsync(string endpoint, string serviceKey, Guid userUid, Guid? homeUid = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Регистрирует OAuth-клиента на удалённом сервере.
        /// </summary>
        Task RegisterOAuthClientAsync(string endpoint, string serviceKey, FederationOAuthClientRegistrationDto registration, CancellationToken cancellationToken = default);
    }
}
