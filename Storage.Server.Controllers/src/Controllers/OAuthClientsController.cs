/*
 * Exposes create, read, update and delete endpoints for OAuth clients, restricted to callers with
 * the settings.oauth.management permission, and stores them through IClientsRepository. Create and
 * Update follow the same steps: validate the incoming DTO, build an AuthClient with FromDto,
 * validate the rules for that client type, then persist. On update, FromDto merges the request
 * over the stored record. A plain-text secret is produced only in FromDto and is returned in that
 * one response through ToDto. Listing passes no secret, so stored secrets show only as the
 * HasClientSecret flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.OAuth;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Impl.Auth;

namespace Storage.Server.Controllers.Controllers;

[Authorize]
[RequiresPermission(new[] { "settings.oauth.management" })]
[Route("api/v1/OAuthClients")]
public sealed class OAuthClientsController : BaseController
{
    private readonly IClientsRepository _clientsRepository;

    public OAuthClientsController(IClientsRepository clientsRepository)
    {
        _clientsRepository = clientsRepository;
    }

    [HttpGet]
    [Route("")]
    public IActionResult GetAll() => Ok(_clientsRepository.GetAll().Select(ToDto).ToList());

    [HttpPost]
    [Route("")]
    public IActionResult Create([FromBody] OAuthClientEditDto dto)
    {
        var error = Validate(dto);
        if (error is not null)
            return BadRequest(error);

        // With no id and no existing record, unset fields take defaults: type Standard, a new
        // application key, and a generated secret unless the caller supplied one.
        var client = FromDto(dto, null, null, out var plainSecret);
        error = Validate(client);
        if (error is not null)
            return BadRequest(error);
        
        var created = _clientsRepository.AddClient(client);
        return Ok(ToDto(created, plainSecret));
    }

    [HttpPut]
    [Route("{id}")]
    public IActionResult Update(long id, [FromBody] OAuthClientEditDto dto)
    {
        var error = Validate(dto);
        if (error is not null)
            return BadRequest(error);

        // The stored record is loaded before FromDto because most fields the DTO leaves null fall
        // back to its values.
        var existing = _clientsRepository.GetById(id);
        if (existing is null)
            return NotFound();

        var client = FromDto(dto, id, existing, out var plainSecret);
        error = Validate(client);
        if (error is not null)
            return BadRequest(error);
        
        var updated = _clientsRepository.UpdateClientById(client);
        return Ok(ToDto(updated, plainSecret));
    }

    [HttpDelete]
    [Route("{id}")]
    public IActionResult Delete(long id)
    {
        _clientsRepository.Delete(id);
        return Ok();
    }
    
    private static string? Validate(OAuthClientEditDto dto)
    {
        if (dto is null)
            return "Empty request";
        if (string.IsNullOrWhiteSpace(dto.ClientId))
            return "ClientId is required";
        if (dto.ClientId.Length > 64)
            return "ClientId is too long (max 64)";
        if (!string.IsNullOrEmpty(dto.ClientSecret) && dto.ClientSecret.Length > 64)
            return "ClientSecret is too long (max 64)";
        // A null ClientType passes; FromDto then keeps the existing type, or uses Standard for a
        // new client.
        if (dto.ClientType.HasValue && dto.ClientType.Value != (int)AuthClientType.Legacy 
            && dto.ClientType.Value != (int)AuthClientType.Standard && dto.ClientType.Value != (int)AuthClientType.Public)
            return "ClientType must be 0 (Legacy), 2 (Standard) or 3 (Public)";
        // A null scope list passes and later means the stored scopes are kept, or defaults are
        // used for a new client.
        var badScope = dto.AllowedScopes?.FirstOrDefault(s => !OidcScopes.Supported.Contains(s));
        if (badScope is not null)
            return $"Unsupported scope '{badScope}' (allowed: {string.Join(' ', OidcScopes.Supported)})";
        return null;
    }

    private static string Validate(AuthClient client)
    {
        // Redirect URIs are never taken from the stored record (FromDto turns a null list into an
        // empty one), so every update of a Standard or Public client must send them again.
        if (client.ClientType is AuthClientType.Standard or AuthClientType.Public
            && !client.ValidRedirectUris().Any())
            return "ValidRedirectUris is required for Standard and Public clients";

        return null;
    }

    //Федеративным клиентам запрещаем менять тип
    //Непубличным клиентам генерируем секрет и возвращаем его только в ответе, публичным клиентам секрет не задаём
    private static AuthClient FromDto(OAuthClientEditDto dto, long? id, AuthClient existing, out string? plainSecret)
    {
        var incomingType = (AuthClientType?)dto.ClientType ?? existing?.ClientType;
        var isPublic = incomingType == AuthClientType.Public && existing?.ClientType != AuthClientType.Federation;

        // Example: when updating a stored Standard client that already has a secret, with a blank
        // ClientSecret, the result is null. The stored secret is kept and the response carries no
        // secret. A stored Public client switching to Standard with no secret gets a generated
        // one.
        plainSecret = isPublic
            ? null
            : !string.IsNullOrWhiteSpace(dto.ClientSecret)
                ? dto.ClientSecret.Trim()
                : existing is null || existing.ClientType == AuthClientType.Public || string.IsNullOrEmpty(existing.ClientSecret)
                    ? ClientSecretHasher.Generate()
                    : null;

        var redirectUris = dto.ValidRedirectUris ?? Array.Empty<string>();
        var applicationKey = existing?.ApplicationKey;
        // Unlike incomingType, this falls back to Standard, so a new client with no type is a
        // Standard client.
        var type = (AuthClientType?)dto.ClientType ?? existing?.ClientType ?? AuthClientType.Standard;

        if (existing?.ClientType == AuthClientType.Federation)
        {
            type = AuthClientType.Federation;
        }

        var client = new AuthClient
        {
            Id = id ?? 0,
            Name = dto.Name,
            ClientId = dto.ClientId,
            ClientSecret = isPublic ? string.Empty : plainSecret ?? existing?.ClientSecret,
            ValidRedirectUrisJson = redirectUris.GetValidRedirectUrisJsonUrl(),
            RedirectUrl = redirectUris.FirstOrDefault() ?? string.Empty,
            ApplicationKey = string.IsNullOrEmpty(dto.ApplicationKey) ? (applicationKey ?? Guid.NewGuid().ToString("N")) : dto.ApplicationKey,
            ClientType = type,
            AllowPasswordGrant = !isPublic && (dto.AllowPasswordGrant ?? existing?.AllowPasswordGrant ?? false),
            RequirePkce = isPublic || (dto.RequirePkce ?? existing?.RequirePkce ?? false),
            AllowedRoleIdsJson = dto.AllowedRoleIds is null
                ? existing?.AllowedRoleIdsJson
                : dto.AllowedRoleIds.GetAllowedRoleIdsJson(),
            AllowedScopes = dto.AllowedScopes is not null
                ? OidcScopes.Join(dto.AllowedScopes)
                : existing is not null
                    ? existing.AllowedScopes
                    : (type is AuthClientType.Standard or AuthClientType.Public
                        ? OidcScopes.Join(new[] { "openid", "profile", "email" })
                        : null),
        };

        return client;
    }

    private static OAuthClientDto ToDto(AuthClient c) => ToDto(c, null);

    private static OAuthClientDto ToDto(AuthClient c, string plainSecret) =>
        new()
        {
            Id = c.Id,
            Name = c.Name,
            ClientId = c.ClientId,
            ClientSecret = plainSecret,
            HasClientSecret = !string.IsNullOrEmpty(c.ClientSecret),
            ValidRedirectUris = c.ValidRedirectUris().ToArray(),
            ApplicationKey = c.ApplicationKey,
            Timestamp = c.Timestamp,
            ClientType = (int)c.ClientType,
            AllowPasswordGrant = c.AllowPasswordGrant,
            RequirePkce = c.RequirePkce,
            AllowedRoleIds = c.AllowedRoleIds().ToArray(),
            AllowedScopes = OidcScopes.Parse(c.AllowedScopes).ToArray(),
        };
}
