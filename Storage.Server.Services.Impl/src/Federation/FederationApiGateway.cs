/*
 * Sends GET requests from this node to a user's home cluster on the user's behalf, and decides
 * whether a given server must be proxied. GetAsync looks up the home server and obtains the user's
 * stored access token through GetValidAccessTokenAsync. That method refreshes the token through
 * the SSO service when it is near expiry and writes the new pair back to the token repository. The
 * request is then sent with the token in the Authorization header. The refresh path reads the self
 * server row for the client id and, through ResolveClientSecretAsync, for the client secret.
 * IsLocalAsync and ResolveProxyAsync only read server rows and make no remote call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.Federation
{
    /// <summary>
    /// Шлюз прозрачного API-проксирования: исходящие запросы само-узла от имени пользователя
    /// в его home-кластер с access_token из federation_user_tokens (MSA-FEW.md §6.5).
    /// </summary>
    public sealed class FederationApiGateway : IFederationApiGateway
    {
        /// <summary>
        /// Header name handed to WebHandlerExtensions.Get together with the access token.
        /// </summary>
        private const string AuthHeader = "Authorization";

        /// <summary>Запас до истечения, после которого access_token считается просроченным.</summary>
        private const int ExpirySkewSeconds = 30;

        private readonly IFederationUserTokenRepository _tokenRepository;
        private readonly IFederationServerRepository _serverRepository;
        private readonly IFederationSsoService _ssoService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<FederationApiGateway> _logger;

        public FederationApiGateway(
            IFederationUserTokenRepository tokenRepository,
            IFederationServerRepository serverRepository,
            IFederationSsoService ssoService,
            IConfiguration configuration,
            ILogger<FederationApiGateway> logger)
        {
            _tokenRepository = tokenRepository;
            _serverRepository = serverRepository;
            _ssoService = ssoService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<bool> IsLocalAsync(long? homeServerId, CancellationToken cancellationToken = default)
        {
            // No home server id means the user belongs to this node, so it counts as local. When
            // no self row exists, every id is reported as not local.
            if (!homeServerId.HasValue)
                return true;

            var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
            return self != null && self.Id == homeServerId.Value;
        }

        /// <inheritdoc />
        public async Task<T> GetAsync<T>(long userId, long homeServerId, string path,
            CancellationToken cancellationToken = default)
        {
            // A missing server, or one without an endpoint, fails as a validation error before any
            // token lookup.
            var server = await _serverRepository.GetByIdAsync(homeServerId, cancellationToken).ConfigureAwait(false);
            if (server == null || string.IsNullOrEmpty(server.Endpoint))
                throw new ApiException(ApiStatusCode.FailedValidation, "Federation home server is not available");

            var accessToken = await GetValidAccessTokenAsync(userId, server, cancellationToken).ConfigureAwait(false);
            // A missing or empty token yields PermissionDenide, a different status from the
            // missing-server case above.
            if (string.IsNullOrEmpty(accessToken))
                throw new ApiException(ApiStatusCode.PermissionDenide, "No federation token for user on home server");

            // Same normalization as FederationApiClient.Combine: trailing slashes are removed,
            // http is rewritten to https, and a single slash goes before the path.
            var endpoint = server.Endpoint.TrimEnd('/');
            if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                endpoint = "https://" + endpoint.Substring("http://".Length);

            return WebHandlerExtensions.Get<T>(endpoint + "/" + path.TrimStart('/'),
                accessToken, AuthHeader);
        }

        /// <inheritdoc />
        public async Task<FederationProxyResolution> ResolveProxyAsync(
            long userId, int customerId, long serverId, CancellationToken cancellationToken = default)
        {
            // A server that is unknown, that is this node itself or that has no endpoint is
            // reported as NotFederated, echoing the requested id.
            var server = await _serverRepository.GetByIdAsync(serverId, cancellationToken).ConfigureAwait(false);
            if (server == null || server.IsSelf || string.IsNullOrEmpty(server.Endpoint))
                return new FederationProxyResolution { Status = FederationProxyStatus.NotFederated, ServerId = serverId };

            // The self row for the customer takes priority. The node-wide self row is the
            // fallback.
            var self = await _serverRepository.GetSelfByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false)
                       ?? await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);

            // When neither self row exists, HomeUid is set to Guid.Empty rather than left unset.
            return new FederationProxyResolution
            {
                Status = FederationProxyStatus.Proxy,
                ServerId = server.Id,
                ServerUid = server.Uid,
                Target = new FederationGatewayTarget
                {
                    Endpoint = server.Endpoint,
                    HomeUid = self?.Uid ?? Guid.Empty
                }
            };
        }

        /// <summary>
        /// access_token пользователя на кластере home-сервера, при необходимости обновлённый
        /// по refresh_token (текущий результат сохраняется в federation_user_tokens).
        /// </summary>
        private async Task<string> GetValidAccessTokenAsync(long userId, FederationServerEntity server,
            CancellationToken cancellationToken)
        {
            // No row, or an empty access token, returns null, which GetAsync turns into
            // PermissionDenide.
            var token = await _tokenRepository.GetAsync(userId, server.Id, cancellationToken).ConfigureAwait(false);
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
                return null;

            // A refresh happens only when an expiry is recorded, it falls within 30 seconds from
            // now, and a refresh token exists. For example, a token expiring in 20 seconds is
            // refreshed, one expiring in 60 seconds is used unchanged, and one without ExpiresAt
            // is never refreshed.
            if (token.ExpiresAt.HasValue
                && token.ExpiresAt.Value <= DateTime.UtcNow.AddSeconds(ExpirySkewSeconds)
                && !string.IsNullOrEmpty(token.RefreshToken))
            {
                // The secret and the self Uid as a string are passed to RefreshAsync with the
                // refresh token. The Uid is null when there is no self row.
                var clientSecret = await ResolveClientSecretAsync(cancellationToken).ConfigureAwait(false);
                var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);

                var refreshed = await _ssoService.RefreshAsync(server, token.RefreshToken,
                    self?.Uid.ToString(), clientSecret, cancellationToken).ConfigureAwait(false);
                if (refreshed != null && !string.IsNullOrEmpty(refreshed.AccessToken))
                {
                    // The stored row is replaced. If the response carries no refresh token, the
                    // old one is kept. A non-positive ExpiresInSeconds falls back to 300, so a
                    // value of 0 stores now plus five minutes.
                    await _tokenRepository.UpsertAsync(new FederationUserTokenEntity
                    {
                        UserId = userId,
                        ServerId = server.Id,
                        AccessToken = refreshed.AccessToken,
                        RefreshToken = string.IsNullOrEmpty(refreshed.RefreshToken) ? token.RefreshToken : refreshed.RefreshToken,
                        ExpiresAt = DateTime.UtcNow.AddSeconds(refreshed.ExpiresInSeconds > 0 ? refreshed.ExpiresInSeconds : 300)
                    }, cancellationToken).ConfigureAwait(false);

                    return refreshed.AccessToken;
                }

                // After a failed refresh only a warning is logged, and the old access token is
                // still returned and used for the request.
                _logger.LogWarning("Federation gateway: не удалось обновить токен пользователя {UserId} на {Server}",
                    userId, server.Name);
            }

            return token.AccessToken;
        }

        private async Task<string> ResolveClientSecretAsync(CancellationToken cancellationToken)
        {
            // The self row's own OAuth client secret wins. Only when it is null or empty is the
            // Federation:OAuthClientSecret configuration value used, and that value may itself be
            // null.
            var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
            var ownSecret = self?.OwnOAuthClientSecret;
            if (!string.IsNullOrEmpty(ownSecret))
                return ownSecret;

            return _configuration["Federation:OAuthClientSecret"];
        }
    }
}
