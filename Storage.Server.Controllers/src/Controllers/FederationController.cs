/*
 * Serves the endpoints a peer server calls to read federation data and to register its OAuth
 * client. Every action except userinfo first resolves the caller from the X-Federation-Key header
 * through AuthenticateAsync and returns 401 when that yields null. Feed, snapshot, entity and
 * avatar reads are delegated to the feed service, whose null result is mapped to 403 or 404
 * depending on the action. Userinfo instead checks a bearer token with the OAuth server service
 * and answers from the local user snapshot. Registration checks the ClientId against the clients
 * repository and the caller's server record before upserting the client.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Federation;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Auth;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Federation inbound endpoints — authenticated with X-Federation-Key from the peer server.
/// </summary>
[AllowAnonymous]
[Route("api/federation")]
public sealed class FederationController : BaseController
{
    /// <summary>
    /// Header name read by AuthenticateAsync; peers must send their key under exactly this name.
    /// </summary>
    public const string ServiceKeyHeader = "X-Federation-Key";

    private readonly IFederationFeedService _feedService;
    private readonly OAuth20ServerService _oAuth20ServerService;
    private readonly IFederationSnapshotRepository _snapshotRepository;
    private readonly IClientsRepository _clientsRepository;
    private readonly IAvatarManager _avatarManager;
    private readonly IFederationServerRepository _serverRepository;

    public FederationController(
        IFederationFeedService feedService,
        OAuth20ServerService oAuth20ServerService,
        IFederationSnapshotRepository snapshotRepository,
        IClientsRepository clientsRepository,
        IAvatarManager avatarManager,
        IFederationServerRepository serverRepository)
    {
        _avatarManager = avatarManager;
        _serverRepository = serverRepository;
        _feedService = feedService;
        _oAuth20ServerService = oAuth20ServerService;
        _snapshotRepository = snapshotRepository;
        _clientsRepository = clientsRepository;
    }

    [HttpGet]
    [Route("changes")]
    public async Task<IActionResult> GetChanges(
        [FromQuery] long sinceId,
        [FromQuery] int limit,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // The boolean argument is false here and true in GetSecurityChanges; otherwise the two
        // actions are identical. A null response from the service means the authenticated caller
        // may not read this feed, so it becomes 403 rather than 404.
        var response = await _feedService.GetChangesAsync(caller, sinceId, limit, false, homeUid, cancellationToken)
            .ConfigureAwait(false);
        return response is null ? StatusCode(StatusCodes.Status403Forbidden, "Forbidden") : Ok(response);
    }

    [HttpGet]
    [Route("changes/security")]
    public async Task<IActionResult> GetSecurityChanges(
        [FromQuery] long sinceId,
        [FromQuery] int limit,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        var response = await _feedService.GetChangesAsync(caller, sinceId, limit, true, homeUid, cancellationToken)
            .ConfigureAwait(false);
        return response is null ? StatusCode(StatusCodes.Status403Forbidden, "Forbidden") : Ok(response);
    }

    [HttpGet]
    [Route("snapshot")]
    public async Task<IActionResult> GetSnapshot(
        [FromQuery] short entityType,
        [FromQuery] long afterId,
        [FromQuery] int limit,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // Same contract as GetChanges: paging starts after afterId, and a null result is reported
        // as 403.
        var response = await _feedService.GetSnapshotAsync(caller, entityType, afterId, limit, homeUid, cancellationToken)
            .ConfigureAwait(false);
        return response is null ? StatusCode(StatusCodes.Status403Forbidden, "Forbidden") : Ok(response);
    }

    [HttpGet]
    [Route("snapshot-batch")]
    public async Task<IActionResult> GetSnapshotBatch(
        [FromQuery] short entityType,
        [FromQuery] long afterId,
        [FromQuery] int limit,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // Differs from GetSnapshot only in the service method called; the null-to-403 mapping is
        // the same.
        var response = await _feedService.GetSnapshotBatchAsync(caller, entityType, afterId, limit, homeUid, cancellationToken)
            .ConfigureAwait(false);
        return response is null ? StatusCode(StatusCodes.Status403Forbidden, "Forbidden") : Ok(response);
    }

    [HttpGet]
    [Route("entity/{entityType}/{uid}")]
    public async Task<IActionResult> GetEntity(
        short entityType,
        Guid uid,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // Unlike the feed actions, a null result here is answered with 404, not 403.
        var response = await _feedService.GetEntityAsync(caller, entityType, uid, homeUid, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return NotFound();
        }

        return Ok(response);
    }

    [HttpGet]
    [Route("avatar/{uid}")]
    public async Task<IActionResult> GetAvatar(
        Guid uid,
        [FromQuery] Guid? homeUid,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // The feed service turns the federated uid into a local user id; null means no such user
        // for this caller, giving 404.
        var localUserId = await _feedService.GetAvatarUserIdAsync(caller, uid, homeUid, cancellationToken)
            .ConfigureAwait(false);
        if (localUserId is null)
        {
            return NotFound();
        }

        var avatar = _avatarManager.GetAvatar(localUserId.Value, AvatarType.User, 1024);
        // Both a null avatar and an avatar without a stream count as missing and give 404.
        if (avatar?.Stream is null)
        {
            return NotFound();
        }

        // The stream is handed to the response and sent with a fixed PNG content type.
        return File(avatar.Stream, "image/png");
    }

    /// <summary>
    /// Validates an inbound access token and returns the Uid and login of the user who granted it.
    /// No X-Federation-Key header: the bearer token itself is the only proof required.
    /// </summary>
    [HttpGet]
    [Route("userinfo")]
    public async Task<IActionResult> GetUserInfo(
        [FromQuery] string token,
        CancellationToken cancellationToken)
    {
        // Any of three cases gives 401: an empty token, a token the OAuth service rejects, or one
        // it accepts without a payload.
        if (string.IsNullOrEmpty(token)
            || !_oAuth20ServerService.ValidateToken(token, out var payload, out _)
            || payload is null)
        {
            return Unauthorized();
        }

        var snapshot = await _snapshotRepository.GetUserSnapshotByLocalIdAsync(payload.UserId, cancellationToken)
            .ConfigureAwait(false);
        // A snapshot whose Uid is Guid.Empty is treated like no snapshot, so the caller never
        // receives an empty Uid.
        if (snapshot is null || snapshot.Uid == Guid.Empty)
        {
            return NotFound();
        }

        return Ok(new FederationUserInfoDto
        {
            Uid = snapshot.Uid,
            Login = snapshot.Login
        });
    }

    [HttpPost]
    [Route("register-oauth-client")]
    public async Task<IActionResult> RegisterOAuthClient(
        [FromBody] FederationOAuthClientRegistrationDto dto,
        CancellationToken cancellationToken)
    {
        var caller = await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        if (caller is null)
        {
            return Unauthorized();
        }

        // Checked only after authentication, so an unauthenticated peer gets 401 even with a
        // malformed body.
        if (dto is null
            || string.IsNullOrWhiteSpace(dto.ClientId)
            || string.IsNullOrWhiteSpace(dto.ClientSecret))
        {
            return BadRequest("Invalid registration");
        }

        // A blank RedirectUri yields an empty list of valid redirect URIs instead of a list
        // holding a blank entry.
        var redirectUris = string.IsNullOrWhiteSpace(dto.RedirectUri)
            ? Array.Empty<string>()
            : new[] { dto.RedirectUri };

        // A ClientId already owned by a non-federation client is refused, and a peer registers only
        // the ClientId this server keeps for it, so it can only overwrite its own federation client,
        // never another peer's or an ordinary application.
        var existing = _clientsRepository.GetByClientId(dto.ClientId);
        if (existing != null && existing.ClientType != AuthClientType.Federation)
        {
            return Conflict("ClientId is already used by another application");
        }

        var server = await _serverRepository.GetByIdAsync(caller.ServerId, cancellationToken).ConfigureAwait(false);
        // The comparison is ordinal and case-sensitive, so a ClientId of "Abc" against a stored
        // "abc" is refused with 403.
        if (server is null || !string.Equals(dto.ClientId, server.OAuthClientId, StringComparison.Ordinal))
        {
            return StatusCode(StatusCodes.Status403Forbidden, "Forbidden");
        }

        // The stored type is Federation, so a later registration by the same peer passes the
        // conflict check above and overwrites this record; the password grant is always turned off
        // for these clients.
        _clientsRepository.UpsertByClientId(new Contracts.Models.AuthClient
        {
            Name = $"Federation: {caller.Name}",
            ClientId = dto.ClientId,
            ClientSecret = dto.ClientSecret,
            ValidRedirectUrisJson = redirectUris.GetValidRedirectUrisJsonUrl(),
            RedirectUrl = dto.RedirectUri ?? string.Empty,
            ClientType = AuthClientType.Federation,
            AllowPasswordGrant = false
        });

        return Ok();
    }

    /// <summary>
    /// Returns the caller described by the feed service, or null when it does not recognise the
    /// key.
    /// </summary>
    private async Task<FederationCallerDto?> AuthenticateAsync(CancellationToken cancellationToken)
    {
        // A missing header reads as an empty string, and repeated header values are joined with
        // commas, so both reach the service as a single string.
        var key = Request.Headers[ServiceKeyHeader].ToString();
        return await _feedService.AuthenticateServerAsync(key, cancellationToken).ConfigureAwait(false);
    }
}
