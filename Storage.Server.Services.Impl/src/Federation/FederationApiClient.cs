/*
 * Calls a federation peer's API with the inter-server key sent in the X-Federation-Key header.
 * Each method builds a relative path with query parameters. It then passes the path through
 * Combine, which joins it to the peer endpoint and forces the HTTPS scheme, and sends the request.
 * The JSON calls and the OAuth client registration go through WebHandlerExtensions, and their
 * result is wrapped in an already finished task. The avatar download uses its own HttpClient and
 * awaits the response. Calls share no state apart from the logger.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.Federation
{
    /// <summary>
    /// Клиент исходящего федеративного API: pull инкремента и поштучная подгрузка сущностей
    /// с peer'а + регистрация OAuth-клиента клиентской части.
    /// Авторизация запросов — межсерверный ключ в заголовке X-Federation-Key
    /// (см. MSA-WEB-API.md, ServiceKeyMiddleware).
    /// </summary>
    public sealed class FederationApiClient : IFederationApiClient
    {
        /// <summary>
        /// Header name under which every request in this class sends the service key. The avatar
        /// download adds it by hand.
        /// </summary>
        private const string ServiceKeyHeader = "X-Federation-Key";

        private readonly ILogger<FederationApiClient> _logger;

        public FederationApiClient(ILogger<FederationApiClient> logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public Task<FederationChangesResponseDto> GetChangesAsync(
            string endpoint, string serviceKey,
            long sinceId, int limit,
            Guid? homeUid,
            CancellationToken cancellationToken = default)
        {
            // sinceId and limit are always in the query. homeUid is appended only when supplied.
            var path = $"api/federation/changes?sinceId={sinceId}&limit={limit}";
            if (homeUid.HasValue)
                path += $"&homeUid={homeUid.Value}";

            // The request completes here, before the method returns, and its response is wrapped
            // with Task.FromResult.
            var response = WebHandlerExtensions.Get<FederationChangesResponseDto>(
                Combine(endpoint, path), serviceKey, ServiceKeyHeader);
            return Task.FromResult(response);
        }

        /// <inheritdoc />
        public Task<FederationEntitySnapshotDto> GetEntityAsync(
            string endpoint, string serviceKey,
            short entityType, Guid uid,
            Guid? homeUid = null,
            CancellationToken cancellationToken = default)
        {
            // homeUid is the first query parameter on this path, so it is joined with '?' instead
            // of '&'.
            var path = $"api/federation/entity/{entityType}/{uid}";
            if (homeUid.HasValue)
                path += $"?homeUid={homeUid.Value}";

            try
            {
                var snapshot = WebHandlerExtensions.Get<FederationEntitySnapshotDto>(
                    Combine(endpoint, path), serviceKey, ServiceKeyHeader);
                return Task.FromResult(snapshot);
            }
            catch (ApiException e)
            {
                // An ApiException from the call is treated as the snapshot being unavailable. It
                // is logged at debug level and null is returned, so callers must handle a null
                // snapshot rather than an exception.
                _logger.LogDebug(e, "Federation: снимок {EntityType}/{Uid} недоступен на {Endpoint}",
                    entityType, uid, endpoint);
                return Task.FromResult<FederationEntitySnapshotDto>(null);
            }
        }

        /// <inheritdoc />
        public Task<FederationSnapshotResponseDto> GetSnapshotAsync(
            string endpoint, string serviceKey,
            short entityType, long afterId, int limit,
            Guid? homeUid,
            CancellationToken cancellationToken = default)
        {
            // entityType, afterId and limit go into the query as given. The batch method below
            // builds the same query and differs only in path and response type.
            var path = $"api/federation/snapshot?entityType={entityType}&afterId={afterId}&limit={limit}";
            if (homeUid.HasValue)
                path += $"&homeUid={homeUid.Value}";

            var response = WebHandlerExtensions.Get<FederationSnapshotResponseDto>(
                Combine(endpoint, path), serviceKey, ServiceKeyHeader);
            return Task.FromResult(response);
        }

        /// <inheritdoc />
        public Task<FederationSnapshotBatchDto> GetSnapshotBatchAsync(
            string endpoint, string serviceKey,
            short entityType, long afterId, int limit,
            Guid? homeUid,
            CancellationToken cancellationToken = default)
        {
            var path = $"api/federation/snapshot-batch?entityType={entityType}&afterId={afterId}&limit={limit}";
            if (homeUid.HasValue)
                path += $"&homeUid={homeUid.Value}";

            var response = WebHandlerExtensions.Get<FederationSnapshotBatchDto>(
                Combine(endpoint, path), serviceKey, ServiceKeyHeader);
            return Task.FromResult(response);
        }

        /// <inheritdoc />
        public async Task<byte[]> GetAvatarAsync(
            string endpoint, string serviceKey,
            Guid userUid, Guid? homeUid = null,
            CancellationToken cancellationToken = default)
        {
            var path = $"api/federation/avatar/{userUid}";
            if (homeUid.HasValue)
                path += $"?homeUid={homeUid.Value}";

            // A new HttpClient is created for each call over the handler that WebHandlerExtensions
            // supplies, and it is disposed at the end. The two-minute timeout applies to this
            // download only.
            using var client = new HttpClient(WebHandlerExtensions.GetHttpClientHandler());
            client.Timeout = TimeSpan.FromMinutes(2);
            using var request = new HttpRequestMessage(HttpMethod.Get, Combine(endpoint, path));
            // The key is added directly because this request does not go through
            // WebHandlerExtensions.Get.
            request.Headers.Add(ServiceKeyHeader, serviceKey);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A 404 means the peer has no avatar for that user and maps to null. Any other
            // non-success status becomes an ApiException carrying the numeric code and reason
            // phrase.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                throw new ApiException(response.StatusCode,
                    $"Federation avatar {userUid}: {(int)response.StatusCode} {response.ReasonPhrase}");
            // The body is returned as raw bytes, with no check of content type or length.
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public Task RegisterOAuthClientAsync(
            string endpoint, string serviceKey,
            FederationOAuthClientRegistrationDto registration,
            CancellationToken cancellationToken = default)
        {
            // The registration DTO is posted and nothing is read back. The returned task is
            // already complete.
            WebHandlerExtensions.Post(Combine(endpoint, "api/federation/register-oauth-client"),
                registration, serviceKey, ServiceKeyHeader);
            return Task.CompletedTask;
        }

        private static string Combine(string endpoint, string path)
        {
            // A null endpoint counts as empty, and trailing slashes are trimmed. Together with the
            // TrimStart on the path, exactly one slash separates base and path: an endpoint ending
            // in '/' plus a path starting with '/' still gives a single slash. A null endpoint
            // yields just '/' followed by the path.
            var baseUrl = (endpoint ?? string.Empty).TrimEnd('/');
            // Федеративные узлы ходят по HTTPS: порт 80 может быть закрыт фаерволом,
            // и голый HTTP-запрос зависает до таймаута. Поэтому всегда HTTPS.
            if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                baseUrl = "https://" + baseUrl.Substring("http://".Length);
            return baseUrl + "/" + path.TrimStart('/');
        }
    }
}
