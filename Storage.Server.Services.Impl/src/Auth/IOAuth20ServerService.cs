/*
 * Contract for the OAuth 2.0 server: client data and authorization codes, creation and validation
 * of access, refresh and ID tokens, and publication of the signing key as a public key, a JWK or a
 * JWKS. The CreateToken overloads accept either a User or a user id with an ApiContext, and can be
 * narrowed to a client id and scope.
 */
using Microsoft.IdentityModel.Tokens;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Auth;

public interface IOAuth20ServerService
{
    string GetAuthorizationCode(string clientId);

    AuthClient GetClientData(ICollection<string> returnUris, string applicationKey, string name);

    /// <summary>
    /// The result is reported through the returned bool, with the payload and a message in the out
    /// parameters.
    /// </summary>
    bool ValidateToken(string token, out Payload payload, out string message);

    AccessToken CreateToken(User user, Application application);

    AccessToken CreateToken(long userId, Application application, ApiContext context);

    AccessToken CreateToken(User user, Application application, string restrictedClientId, string scope = null);

    AccessToken CreateToken(long userId, Application application, ApiContext context, string restrictedClientId, string scope = null);

    string GetRestrictedClientId(string token);

    bool TryReadIdTokenHint(string idToken, out string clientId, out string subject);

    AccessToken GetAccessTokenByRefreshToken(string refreshToken);

    int AccessTokenExpiration();

    /// <summary>
    /// Success yields a new TokenPair; failure yields an error object in outError.
    /// </summary>
    bool TryRefreshToken(string refreshToken, ApiContext context, out TokenPair tokens, out object outError);

    string GetPublicKey();

    JsonWebKey GetJwk();

    string DeCrypt(byte[] bytes);

    string GetIssuer();

    string GetSigningAlgorithm();

    IDictionary<string, object> GetJwks();

    string CreateIdToken(User user, Guid subject, string clientId, string nonce, ICollection<string> scopes, ICollection<string> groups = null);

    IDictionary<string, object> GetUserClaims(User user, ICollection<string> scopes, ICollection<string> groups = null);
}
