/*
 * Serves an OAuth 2.0 token endpoint, a token validity check and a revocation endpoint. Token
 * branches on grant_type. A refresh_token grant goes to RefreshToken before any client check. An
 * authorization_code or password grant first authenticates the client through AuthenticateClient,
 * which reads credentials through TryGetClientCredentials from the form or a Basic Authorization
 * header. Authorization codes are read from and deleted in _clientsRepository, tokens are created
 * and refreshed by OAuth20ServerService, and Revoke logs the resolved access token out of both
 * IAuthService and ILocalAuthentificationService. Failures come back as 400 responses whose body
 * holds one error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Services.Users;
using AccessToken = Storage.Server.Contracts.Models.AccessToken;
using User = Storage.Server.Contracts.Models.User;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Contracts.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Services;

namespace Storage.Server.Controllers.Controllers.V2 {
	[Route("api/v2/OAuth20")]
	[ApiController]
	public class OAuth20Controller : Controller {

		private readonly IClientsRepository _clientsRepository;
		private readonly OAuth20ServerService _oAuth20ServerService;
		private readonly IApplicationRepository _applicationRepository;
		private readonly IAuthTokenService _authTokenService;
		private readonly IUserService _userService;
		private readonly IRoleService _roleService;
		private readonly IAuthService _authService;
		private readonly ILocalAuthentificationService _localAuthentificationService;

		public OAuth20Controller(IClientsRepository clientsRepository, OAuth20ServerService oAuth20ServerService, IApplicationRepository applicationRepository,
			IAuthTokenService authTokenService, IUserService userService, IRoleService roleService, IAuthService authService, ILocalAuthentificationService localAuthentificationService) {
			_authService = authService;
			_localAuthentificationService = localAuthentificationService;
			_roleService = roleService;
			_userService = userService;
			_clientsRepository = clientsRepository;
			_oAuth20ServerService = oAuth20ServerService;
			_applicationRepository = applicationRepository;
			_authTokenService = authTokenService;
		}

		[HttpPost]
		[Route("token")]
		[Consumes("application/x-www-form-urlencoded")]
		public IActionResult Token([FromForm] IFormCollection collection) {
			if (collection == null) {
				return BadRequest(new { error = "invalid_request" });
			}

			if (!collection.TryGetValue("grant_type", out var grantType) || string.IsNullOrEmpty(grantType)) {
				return BadRequest(new { error = "invalid_request" });
			}

			// A refresh grant is handled before client authentication, because RefreshToken asks
			// for client credentials only when the refresh token carries a restricted client id.
			if (grantType == "refresh_token") {
				return RefreshToken(collection);
			}

			// A wrong secret yields "invalid_grant" here, while RefreshToken and Revoke pass
			// "invalid_client"; a missing client id or a missing confidential secret yields
			// "invalid_request" in every case.
			var client = AuthenticateClient(collection, "invalid_grant", out var clientError);
			if (client == null) {
				return BadRequest(new { error = clientError });
			}
			var clientId = client.ClientId;
			var isPublicClient = client.ClientType == AuthClientType.Public;
			// When no application matches the client's ApplicationKey, tokens are still issued
			// against a placeholder application with Id -1.
			var application = _applicationRepository.Find(client.ApplicationKey) ?? new Application { Name = "Unknown", Id = -1 };

			// Only DialogsServiceApp and Public clients get a restriction id, which is passed on
			// to token creation; other client types pass null.
			string restrictClientId = client.ClientType is AuthClientType.DialogsServiceApp or AuthClientType.Public ? client.ClientId : null;

			if (grantType == "authorization_code") {
				if (!collection.TryGetValue("code", out var codeRaw) || string.IsNullOrEmpty(codeRaw)) {
					return BadRequest(new { error = "invalid_request" });
				}
				var code = _clientsRepository.GetCode(codeRaw);
				if (code == null) {
					return BadRequest(new { error = "invalid_grant" });
				}
				// Once the code has been found, each rejection below deletes it, so a code that
				// fails any check cannot be tried a second time.
				if (!string.Equals(code.ClientId, clientId.ToString(), StringComparison.Ordinal)) {
					_clientsRepository.DeleteCode(codeRaw);

					return BadRequest(new { error = "invalid_grant" });
				}
				// A code is accepted for five minutes after its Timestamp. For example, a code
				// stamped 10:00:00 UTC is rejected from 10:05:00.001 on.
				if (code.Timestamp.AddMinutes(5) < DateTime.UtcNow) {
					_clientsRepository.DeleteCode(codeRaw);
					return BadRequest(new { error = "invalid_grant" });
				}

				// A redirect_uri is required only when one was stored with the code, and it must
				// then match exactly, including case.
				if (!string.IsNullOrEmpty(code.RedirectUri)) {
					if (!collection.TryGetValue("redirect_uri", out var redirectUriRaw) || string.IsNullOrEmpty(redirectUriRaw) || !string.Equals(redirectUriRaw.ToString(), code.RedirectUri, StringComparison.Ordinal)) {
						_clientsRepository.DeleteCode(codeRaw);
						return BadRequest(new { error = "invalid_grant" });
					}
				}

				if (!string.IsNullOrEmpty(code.CodeChallenge)) {
					if (!collection.TryGetValue("code_verifier", out var verifierRaw) ||
						!OAuthClientSecurity.VerifyPkce(code.CodeChallenge, code.CodeChallengeMethod, verifierRaw.ToString())) {
						_clientsRepository.DeleteCode(codeRaw);
						return BadRequest(new { error = "invalid_grant" });
					}
				}
				// This runs after the PKCE check, so a public client is accepted only when its
				// code carries a challenge that the verifier satisfied.
				if (isPublicClient && string.IsNullOrEmpty(code.CodeChallenge)) {
					_clientsRepository.DeleteCode(codeRaw);
					return BadRequest(new { error = "invalid_grant" });
				}
				var resultToken = _oAuth20ServerService.CreateToken(code.UserId, application, this.Request.GetApiContext(), restrictClientId,
					string.IsNullOrWhiteSpace(client.AllowedScopes) ? null : code.Scope);
				// The code is deleted as soon as a token exists, so the openid failure below still
				// consumes it.
				_clientsRepository.DeleteCode(codeRaw);

				var response = new Dictionary<string, object> {
					{ "access_token", resultToken.Token },
					{ "token_type", "bearer" },
					{ "expires_in", _oAuth20ServerService.AccessTokenExpiration() },
					{ "refresh_token", resultToken.RefreshToken }
				};
				// An id_token and a scope field are added only when the parsed scopes include
				// "openid". Group names are included only when "groups" is also present.
				var scopes = OidcScopes.Parse(code.Scope);
				if (scopes.Contains("openid")) {
					var user = _userService.GetByIds(new List<long> { code.UserId }).FirstOrDefault();
					var userUid = user != null ? _clientsRepository.GetOrCreateUserUid(user.Id) : null;
					// A missing user, or no uid from GetOrCreateUserUid, fails the whole request
					// even though an access token was already created.
					if (user == null || !userUid.HasValue) {
						return BadRequest(new { error = "invalid_grant" });
					}
					var groups = scopes.Contains("groups") ? OidcScopes.GroupNames(_roleService.GetByUser(user)) : null;
					response["id_token"] = _oAuth20ServerService.CreateIdToken(user, userUid.Value, clientId, code.Nonce, scopes, groups);
					response["scope"] = string.Join(' ', scopes);
				}
				return Ok(response);
			}

			if (grantType == "password") {
				// The password grant is allowed only for non-public clients that have
				// AllowPasswordGrant set.
				if (isPublicClient || !client.AllowPasswordGrant) {
					return BadRequest(new { error = "unauthorized_client" });
				}
				if (!collection.TryGetValue("user_name", out var login) || string.IsNullOrEmpty(login)) {
					// Here the error value is the name of the missing field rather than an OAuth
					// error code.
					return BadRequest(new { error = "user_name" });
				}
				if (!collection.TryGetValue("password", out var fieldPassword) || string.IsNullOrEmpty(fieldPassword)) {
					return BadRequest(new { error = "password" });
				}
				// Each password login is given a new random DeviceId, so two logins never share a
				// device id.
				var result = _authTokenService.MultiLoginAuth20(new LoginRequest() {
					Login = login.ToString(),
					Password = fieldPassword.ToString(),
					DeviceId = Guid.NewGuid().ToString(),
					ApiContext = this.Request.GetApiContext(),
					UserActionType = 263
				}, application, restrictClientId);
				return Ok(new {
					access_token = result.Token,
					token_type = "bearer",
					expires_in = _oAuth20ServerService.AccessTokenExpiration(),
					refresh_token = result.RefreshToken
				});
			}

			return BadRequest(new { error = "unsupported_grant_type" });
		}
		/// <summary>
		/// Reports only whether the token validates. Both out values from ValidateToken are
		/// discarded.
		/// </summary>
		[HttpGet]
		[Route("info")]
		public IActionResult Token([FromQuery] string token) {
			return Ok(new { success = _oAuth20ServerService.ValidateToken(token, out _, out _) });
		}

		private IActionResult RefreshToken(IFormCollection collection) {
			if (!collection.TryGetValue("refresh_token", out var refreshToken) || string.IsNullOrEmpty(refreshToken)) {
				return BadRequest(new { error = "invalid_request" });
			}
			// For example, if the token is bound to client "a" and the request authenticates as
			// "b", the result is invalid_grant. If the token has no restriction, no client
			// credentials are read at all.
			var restrictedClientId = _oAuth20ServerService.GetRestrictedClientId(refreshToken);
			if (!string.IsNullOrEmpty(restrictedClientId)) {
				var client = AuthenticateClient(collection, "invalid_client", out var error);
				if (client == null) {
					return BadRequest(new { error });
				}
				if (!string.Equals(client.ClientId, restrictedClientId, StringComparison.Ordinal)) {
					return BadRequest(new { error = "invalid_grant" });
				}
			}
			if (_oAuth20ServerService.TryRefreshToken(refreshToken, this.Request.GetApiContext(), out var tokens, out var reason)) {
				return Ok(new {
					access_token = tokens.AccessToken,
					token_type = "bearer",
					expires_in = _oAuth20ServerService.AccessTokenExpiration(),
					refresh_token = tokens.RefreshToken
				});
			}
			// The failure reason from TryRefreshToken is passed through as the error value.
			return BadRequest(new { error = reason });
		}

		[HttpPost]
		[Route("revoke")]
		[Consumes("application/x-www-form-urlencoded")]
		public IActionResult Revoke([FromForm] IFormCollection collection) {
			if (collection == null || !collection.TryGetValue("token", out var tokenRaw) || string.IsNullOrEmpty(tokenRaw)) {
				return BadRequest(new { error = "invalid_request" });
			}
			// чужой токен revoke на чужом client_id не убивает — как и положено по RFC 7009 чужое считаем несуществующим
			var client = AuthenticateClient(collection, "invalid_client", out var error);
			if (client == null) {
				return BadRequest(new { error });
			}
			var token = tokenRaw.ToString();
			var restrictedClientId = _oAuth20ServerService.GetRestrictedClientId(token);
			if (!string.IsNullOrEmpty(restrictedClientId) && !string.Equals(restrictedClientId, client.ClientId, StringComparison.Ordinal)) {
				return Ok();
			}
			// When the value is a refresh token, it is mapped to its access token; otherwise the
			// value is used as an access token as it stands.
			var accessToken = _oAuth20ServerService.GetAccessTokenByRefreshToken(token)?.Token ?? token;
			try {
				_authService.Logout(accessToken);
			} catch (Exception) {
			}
			// The second logout runs even when the first one threw, because that exception is
			// caught and dropped.
			_localAuthentificationService.Logout(accessToken);
			return Ok();
		}

		/// <summary>
		/// Returns the client, or null with the error set. A public client is returned without any
		/// secret check.
		/// </summary>
		private AuthClient AuthenticateClient(IFormCollection collection, string wrongSecretError, out string error) {
			TryGetClientCredentials(collection, out var clientId, out var clientSecret);
			if (string.IsNullOrEmpty(clientId)) {
				error = "invalid_request";
				return null;
			}
			var client = _clientsRepository.GetByClientId(clientId);
			if (client == null) {
				error = "invalid_client";
				return null;
			}
			error = null;
			if (client.ClientType == AuthClientType.Public) {
				return client;
			}
			if (string.IsNullOrEmpty(clientSecret)) {
				error = "invalid_request";
				return null;
			}
			// A match against a stored secret that ClientSecretHasher does not report as hashed
			// writes the client back with the presented secret through UpdateClientById.
			if (OAuthClientSecurity.SecretEquals(client.ClientSecret, clientSecret)) {
				if (!ClientSecretHasher.IsHashed(client.ClientSecret)) {
					client.ClientSecret = clientSecret;
					_clientsRepository.UpdateClientById(client);
				}
				return client;
			}

			error = wrongSecretError;
			return null;
		}

		/// <summary>
		/// client_id/client_secret: из полей формы или из заголовка Authorization (Basic)
		/// </summary>
		private bool TryGetClientCredentials(IFormCollection collection, out string clientId, out string clientSecret) {
			// Form fields are read first, and a Basic Authorization header is consulted only when
			// the form holds no client_secret.
			clientId = collection.TryGetValue("client_id", out var clientIdRaw) ? clientIdRaw.ToString() : null;
			clientSecret = collection.TryGetValue("client_secret", out var clientSecretRaw) ? clientSecretRaw.ToString() : null;
			if (string.IsNullOrEmpty(clientSecret)) {
				if (OAuthClientSecurity.TryParseBasicAuthorization(Request.Headers["Authorization"].ToString(), out var basicId, out var basicSecret)) {
					// The header is used only when the form has no client_id or the same one. For
					// example, form client_id "a" with a header for "b" leaves the secret null.
					if (string.IsNullOrEmpty(clientId) || string.Equals(clientId, basicId, StringComparison.Ordinal)) {
						clientId = basicId;
						clientSecret = basicSecret;
					}
				}
			}
			return !string.IsNullOrEmpty(clientId);
		}
	}
}
