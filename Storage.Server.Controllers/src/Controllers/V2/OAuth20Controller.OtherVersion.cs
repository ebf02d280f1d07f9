/*
 * Issues bearer tokens from form posts and reports whether a token is valid. The POST action reads
 * grant_type first: refresh_token goes to RefreshToken before any client credentials are read,
 * while authorization_code and password first need a known client_id whose stored secret equals
 * client_secret. Each rejection shown answers 400 with an error field. Each success returns
 * access_token, token_type bearer, expires_in from the server service and refresh_token. The
 * application tied to the client is looked up once and passed into token creation for both
 * credential grants.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Extensions;

namespace Storage.Server.Controllers.Controllers.V2;

[Route("api/v2/OAuth20")]
[ApiController]
public class OAuth20Controller : Controller
{
    private readonly IClientsRepository _clientsRepository;
    private readonly OAuth20ServerService _oAuth20ServerService;
    private readonly IApplicationRepository _applicationRepository;
    private readonly IAuthTokenService _authTokenService;

    public OAuth20Controller(IClientsRepository clientsRepository, OAuth20ServerService oAuth20ServerService,
        IApplicationRepository applicationRepository,
        IAuthTokenService authTokenService)
    {
        _clientsRepository = clientsRepository;
        _oAuth20ServerService = oAuth20ServerService;
        _applicationRepository = applicationRepository;
        _authTokenService = authTokenService;
    }




    [HttpPost]
    [Route("token")]
    [Consumes("application/x-www-form-urlencoded")]
    public IActionResult Token([FromForm] IFormCollection collection)
    {
        if (collection == null)
            return BadRequest(new {error = "invalid_request"});
        if (!collection.TryGetValue("grant_type", out var grantType) || string.IsNullOrEmpty(grantType))
            return BadRequest(new { error = "invalid_request" });

        // A refresh needs no client_id or client_secret, because it returns before they are
        // checked.
        if (grantType == "refresh_token") return RefreshToken(collection);


        if (!collection.TryGetValue("client_id", out var clientId) || string.IsNullOrEmpty(clientId))
            return BadRequest(new {error = "invalid_request"});
        if (!collection.TryGetValue("client_secret", out var clientSecret) || string.IsNullOrEmpty(clientSecret))
            return BadRequest(new {error = "invalid_request"});
        var client = _clientsRepository.GetByClientId(clientId);
        if (client == null) return BadRequest(new {error = "invalid_client"});
        if (client.ClientSecret != clientSecret) return BadRequest(new {error = "invalid_grant"});

        // A client whose ApplicationKey finds no application still gets tokens, issued against a
        // placeholder named Unknown with Id -1.
        var application = _applicationRepository.Find(client.ApplicationKey)?? new Application { Name = "Unknown", Id = -1 };

        if (grantType == "authorization_code")
        {
            if (!collection.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
                return BadRequest(new {error = "invalid_request"});
            var authCode = _clientsRepository.GetCode(code);
            if (authCode == null) return BadRequest(new {error = "invalid_grant"});
            // The code must belong to the same client_id. A mismatch deletes the code, so the same
            // code cannot be tried again.
            if (authCode.ClientId != clientId.ToString())
            {
                _clientsRepository.DeleteCode(code);
                return BadRequest(new {error = "invalid_grant"});
            }
            // Codes expire five minutes after Timestamp. For example, a code stamped 10:00 and
            // redeemed at 10:06 fails here and is deleted.
            if (authCode.Timestamp.AddMinutes(5) < DateTime.UtcNow)
            {
                _clientsRepository.DeleteCode(code);
                return BadRequest(new {error = "invalid_grant"});
            }

            // generate new access token
            var accessToken = _oAuth20ServerService.CreateToken(authCode.UserId, application, this.Request.GetApiContext());
            // The code is deleted only after CreateToken returns, which makes each code single-use
            // once it has been redeemed.
            _clientsRepository.DeleteCode(code);

            return Ok(new
            {
                access_token = accessToken.Token,
                token_type = "bearer",
                expires_in = _oAuth20ServerService.AccessTokenExpiration(),
                refresh_token = accessToken.RefreshToken
            });
        }

        if (grantType == "password")
        {
            // Unlike the other checks, a missing user_name or password answers with the field name
            // itself as the error value.
            if (!collection.TryGetValue("user_name", out var userName) || string.IsNullOrEmpty(userName))
                return BadRequest(new {error = "user_name"});
            if (!collection.TryGetValue("password", out var userPassword) || string.IsNullOrEmpty(userPassword))
                return BadRequest(new {error = "password"});

            // Each password grant passes a newly generated DeviceId rather than one sent by the
            // client.
            var newToken = _authTokenService.MultiLoginAuth20(
                new LoginRequest
                {
                    Login = userName,
                    Password = userPassword,
                    DeviceId = Guid.NewGuid().ToString(),
                    ApiContext = this.Request.GetApiContext(),
                    UserActionType = 263
                }, application);

            return Ok(new
            {
                access_token = newToken.Token,
                token_type = "bearer",
                expires_in = _oAuth20ServerService.AccessTokenExpiration(),
                refresh_token = newToken.RefreshToken
            });
        }

        // This is reached for any other grant_type, but only after the client credentials have
        // passed.
        return BadRequest(new {error = "unsupported_grant_type"});
    }

    /// <summary>
    /// Shares the name Token with the POST action and is told apart by verb and route. It reports
    /// only validity and discards both out values of ValidateToken.
    /// </summary>
    [HttpGet]
    [Route("info")]
    public IActionResult Token([FromQuery] string token)
    {
        return Ok(new { token_is_valid = _oAuth20ServerService.ValidateToken(token, out _, out _) });
    }

    private IActionResult RefreshToken(IFormCollection collection)
    {
        if (!collection.TryGetValue("refresh_token", out var refreshToken) || string.IsNullOrEmpty(refreshToken))
            return BadRequest(new {error = "invalid_request"});

        // On failure the error text produced by TryRefreshToken is returned unchanged as the error
        // field.
        if (_oAuth20ServerService.TryRefreshToken(refreshToken, this.Request.GetApiContext(), out var tokenPair, out var error))
        {
            return Ok(
                new
                {
                    access_token = tokenPair.AccessToken,
                    token_type = "bearer",
                    expires_in = _oAuth20ServerService.AccessTokenExpiration(),
                    refresh_token = tokenPair.RefreshToken
                });

        }
        else
        {
            return BadRequest(new
            {
                error = error
            });
        }
    }


}
