using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Передающая сторона федерации: лента изменений и снимки данных текущего сервера.
    /// </summary>
    public interface IFederationFeedService
    {
        /// <summary>
        /// Resolves a serviceKey to the calling server. The resulting FederationCallerDto is what
        /// every other member here takes, so authentication comes first. In GetChangesAsync the
        /// bound is exclusive: passing the last processed Id as sinceId does not return that change
        /// again. For example, with sinceId 100 the feed starts at 101.
        /// </summary>
        Task<FederationCallerDto> AuthenticateServerAsync(string serviceKey, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает события лога изменений с Id &gt; sinceId для вызывающего сервера.
        /// </summary>
        Task<FederationChangesResponseDto> GetChangesAsync(FederationCallerDto caller, long sinceId, int limit, bool securityOnly, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает страницу снимка сущностей указанного типа после afterId.
        /// </summary>
        Task<FederationSnapshotResponseDto> GetSnapshotAsync(FederationCallerDto caller, short entityType, long afterId, int limit, Guid? homeUid, CancellationToken cancellationToken = default);
        /// <summary>
        /// Возвращает пакет страниц снимка одним вызовом.
        /// </summary>
        Task<FederationSnapshotBatchDto> GetSnapshotBatchAsync(FederationCallerDto caller, short entityType, long afterId, int limit, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает идентификатор пользователя, чей аватар запрошен, иначе - null.
        /// </summary>
        Task<long?> GetAvatarUserIdAsync(FederationCallerDto caller, Guid uid, Guid? homeUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает снимок одной записи.
        /// </summary>
        Task<FederationEntitySnapshotDto> GetEntityAsync(FederationCallerDto caller, short entityType, Guid uid, Guid? homeUid, CancellationToken cancellationToken = default);
    }
}
