/*
 * Signs users in through an OpenID Connect identity server described by KeyCloakSettings.
 * GetRequestUrl builds the authorization URL and stores a random state against the requesting
 * device. GetAuthResult checks that state, swaps the returned code for an access token through
 * GetAccessToken, and passes the token to Auth. Auth verifies the token against the server's
 * published key set, then finds the local user by the esiaIdentifier claim or registers one from
 * the token's claims, and returns a redirect URL carrying the local auth token. Settings are
 * loaded once per instance and reused by every request-building method.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Services.Impl.Helpers.EVBERA.FederatedLogin.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Auth.Etd
{
    public sealed class KeyCloakAuthService : IAuth20Service
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ILogger _logger;
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAuthTokenService _authTokenService;
        private readonly IRegistrationManager _registrationManager;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IAuthConfigurationRepository _authConfigurationRepository;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Set by the first successful GetSettings call and never cleared, so a later change to the
        /// stored configuration is not seen by this instance.
        /// </summary>
        private KeyCloakSettings _keyCloakSettingsCached;
        /// <summary>
        /// Maps an external id to its local user, filled by GetExternalId.
        /// </summary>
        private Cache<string, User> _cacheUser = new Cache<string, User>(300);
        /// <summary>
        /// Holds two kinds of entry: OAuth state values mapped to the device uid that asked for
        /// them, and the public key under the fixed key keyjwt_public.
        /// </summary>
        private Cache<string, string> _cache = new Cache<string, string>(300);

        public KeyCloakAuthService(IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory,
            IUserRepository userRepository, 
            IPasswordService passwordService, 
            IDeviceRepository deviceRepository, 
            IAuthTokenService authTokenService,
            IRegistrationManager registrationManager, ISingleRmqBus singleRmqBus, IAuthConfigurationRepository authConfigurationRepository, IConfiguration configuration)
        {
            _messageSettingsService = messageSettingsService;
            _userRepository = userRepository;
            _passwordService = passwordService;
            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _registrationManager = registrationManager;
            _singleRmqBus = singleRmqBus;
            _authConfigurationRepository = authConfigurationRepository;
            _configuration = configuration;
            _logger = loggerFactory.CreateLogger<KeyCloakAuthService>();
        }

        /// <summary>
        /// The token is verified before anything is written, so an invalid token throws
        /// Unauthorized with no device or user created. A known user gets a new Device and a fresh
        /// auth token. An unknown user is registered through the registration manager. Both
        /// branches then publish a sync message with the raw access token and build the same
        /// redirect.
        /// </summary>
        public OAuthAuthResponse Auth(string deviceUid, string accessToken, ApiContext context)
        {
            _logger.LogInformation(
                "Call etd auth {DeviceUid}", deviceUid);
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            // Both settings fall back to defaults, so a missing entry does not stop sign-in.
            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            if (!VerifyToken(accessToken))
            {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token:VerifyToken");
            }

            var securityToken = new JsonWebToken(accessToken);
            User userByEsia = null;
            // Null when the token has no esiaIdentifier claim or no local user has that external
            // id, which sends control to the registration branch.
            userByEsia = GetUserFromToken(securityToken);
            var appName = "Api";
            AuthTokenEntity authToken;
            if (userByEsia != null)
            {
                // The device password is the hash of a random GUID, so no one holds a usable plain
                // password for it.
                var passwordHash = _passwordService.GetHash(Guid.NewGuid().ToString(), externalId: string.Empty);

                var device = new Device
                {
                    Type = appName.GetAppType(),
                    UserId = userByEsia.Id,
                    DeviceUid = deviceUid,
                    Status = DeviceStatus.Active,
                    PasswordHash = passwordHash,
                    CreatedAt = DateTime.UtcNow,
                    Description = "Unknown",
                    DeviceModel = appName,
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                device = _deviceRepository.Save(device);
                userByEsia.ApiContext = context;
                authToken = _authTokenService.GetAuthTokenEntity(userByEsia, device, "", "");
            }
            else
            {
                // GetUserInfoFromToken runs VerifyToken again, so the key set is downloaded a
                // second time on this path.
                var userInfo = GetUserInfoFromToken(accessToken);
                var userName = userInfo.PreferredUsername;
                if (string.IsNullOrEmpty(userName))
                {
                    userName = userInfo.PreferredUsername;
                }

                // ExternalId takes the esiaIdentifier claim, the same value GetUserFromToken looks
                // up on the next sign-in. The password is a fresh random GUID.
                var addUserRequest = new AddUserRequest
                {
                    Application = appName,
                    DeviceId = deviceUid,
                    Email = userInfo.Email,
                    Surname = userInfo.Surname,
                    FirstName = userInfo.FirstName,
                    MiddleName = userInfo.MiddleName,
                    Login = userName,
                    UserPassword = Guid.NewGuid().ToString(),
                    ExternalId = userInfo.EsiaIdentifier,
                    IgnorePhoneEmail = true,
                    Ip = context?.Ip,
                    Type = UserType.User,
                    CustomerId = GetSettings().CustomerId
                };
                // AddUser both registers the user and supplies the auth token entity used below.
                authToken = _registrationManager.AddUser(addUserRequest);
            }
            
            // Reached from both branches, so authToken.User must be set by either
            // GetAuthTokenEntity or AddUser.
            _singleRmqBus.Publish(new EtdSyncUserInfoMessage{UserId = authToken.User.Id, Token = accessToken});
            // Gives {siteUrl}/Api/Auth?{cookie name}={token}. The token value is inserted as is,
            // without URL encoding.
            var redirectUrl = $"{siteUrl}/Api/Auth?{TokenResponseExtension.UiNameAuthCookie}={authToken.AuthToken}";
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Success etd auth {DeviceUid}",
                    deviceUid);
            }
            return new OAuthAuthResponse {  RedirectUrl = redirectUrl, Domain = domain, Token = authToken };
        }

        /// <summary>
        /// Unlike GetUserInfoFromToken, which reads the token's own claims, this asks the server's
        /// userinfo endpoint with the token as a Bearer credential. A null deserialization result,
        /// such as from an empty body, throws Unauthorized. EtdId is never filled on this path.
        /// </summary>
        public OAuthUserInfo GetUserInfo(string oauthToken)
        {
            if (!VerifyToken(oauthToken))
            {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token:VerifyToken");
            }
            var keyCloakUrl = GetSettings().KeyCloakUrl;
            var userInfo =
                JsonConvert.DeserializeObject<EtdUserInfo>(
                    WebRequestHelper.PerformRequest(
                        $"{keyCloakUrl}/realms/{GetSettings().Realm}/protocol/{GetSettings().Protocol}/userinfo",
                        "",
                        "GET", "",
                        new Dictionary<string, string> { { "Authorization", $"Bearer {oauthToken}" } }, 300000)
                );
            if (userInfo == null)
            {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid user info");
            }
            return new OAuthUserInfo
            {
                FirstName = userInfo.given_name,
                MiddleName = userInfo.middle_name,
                Surname = userInfo.family_name,
                Email = userInfo.email,
                EsiaIdentifier = userInfo.esiaIdentifier,
                FamilyName =userInfo.family_name,
                Gender = userInfo.gender,
                IsEmailVerified = userInfo.email_verified,
                Locale = userInfo.locale,
                PreferredUsername = userInfo.preferred_username,
                Sub = userInfo.sub
            };
        }

        /// <summary>
        /// The issuer is {KeyCloakUrl}/realms/{Realm}, and the key set lives at that issuer plus
        /// /protocol/{Protocol}/certs. For example, Realm main and Protocol openid-connect give
        /// .../realms/main/protocol/openid-connect/certs. Validation failures come back as false. A
        /// failed key set download is not turned into false: it surfaces from Result as an
        /// AggregateException.
        /// </summary>
        public bool VerifyToken(string jwt)
        {
            var settings = GetSettings();
            var issuer = settings.KeyCloakUrl + "/realms/" + settings.Realm;
            var jwksUri = issuer + "/protocol/" + settings.Protocol + "/certs";
            var restult = ValidateTokenWithJwksAsync(jwt, jwksUri, issuer, settings.Audience).Result;
            // Logging needs an attached exception, but the return value depends on IsValid alone.
            if (!restult.IsValid && restult.Exception != null)
            {
                _logger.LogError(restult.Exception, "{ExceptionMessage};{JwksUri};{Audience}",
                    restult.Exception.Message, jwksUri, settings.Audience);
            }

            return restult.IsValid;
        }

        /// <summary>
        /// Each call downloads the key set and checks the issuer, lifetime and signature against
        /// every key in it. A null or empty audience turns audience checking off.
        /// </summary>
        public static async Task<TokenValidationResult> ValidateTokenWithJwksAsync(
            string token,
            string jwksUri,
            string issuer,
            string? audience) // pass null if you don’t need audience validation
        {
            using var httpClient = new HttpClient();

            // 1) Download the JWKS
            var jwksJson = await httpClient.GetStringAsync(jwksUri).ConfigureAwait(false);
            // Malformed JWKS JSON throws here rather than producing an invalid result.
            var jwks = new JsonWebKeySet(jwksJson);

            // 2) Build validation parameters
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateAudience = !string.IsNullOrEmpty(audience),
                ValidAudience = audience,
                ValidateLifetime = true,
                IssuerSigningKeys = jwks.Keys
            };

            // 3) Validate the token
            JsonWebTokenHandler tokenHandler = new JsonWebTokenHandler();
            // JsonWebTokenHandler reports a failed validation through IsValid and Exception on the
            // result, without throwing.
            var validationResult = await tokenHandler.ValidateTokenAsync(token, validationParameters)
                .ConfigureAwait(false);
            return validationResult;
        }

        /// <summary>
        /// Returns the n (RSA modulus) field of the second key, at index 1, in the server's key
        /// set, so the set needs at least two keys. An empty or null cached value counts as a miss,
        /// so the request repeats until a value is stored.
        /// </summary>
        private string GetPublicKey()
        {
            var cacheKey = "keyjwt_public";
            var cacheKeyContainer = _cache[cacheKey];
            if (!string.IsNullOrEmpty(cacheKeyContainer))
            {
                return cacheKeyContainer;
            }

            var keyCloakUrl = GetSettings().KeyCloakUrl;
            dynamic publicKeyParsed =
                JsonConvert.DeserializeObject(
                    WebRequestHelper.PerformRequest(
                        $"{keyCloakUrl}/realms/{GetSettings().Realm}/protocol/{GetSettings().Protocol}/certs")
                );
            var publicKey = publicKeyParsed.keys[1]?.n?.ToString();
            _cache.SetValue(cacheKey, publicKey);
            return publicKey;
        }
        
        /// <summary>
        /// Converts base64url to standard base64 by padding to a multiple of four and mapping '_'
        /// to '/' and '-' to '+'. For example, a length of 6 gives 6 % 4 = 2, and
        /// "====".Substring(2) appends "==". A length of 8 is left as is. A remainder of 1 appends
        /// "===", which FromBase64String rejects.
        /// </summary>
        static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0
                ? base64Url
                : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/").Replace("-", "+");
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Only the first esiaIdentifier claim matters. The other listed claim types fall through
        /// without effect, and a token lacking that claim yields null.
        /// </summary>
        private User GetUserFromToken(JsonWebToken obj)
        {
            foreach (var c in obj.Claims)
            {
                switch (c.Type)
                {
                    case "esiaIdentifier":
                        return GetExternalId(c.Value);
                    case "preferred_username":
                        break;
                    case "name":
                        break;
                    case "email":
                        break;
                }
            }
            return null;
        }
        
        /// <summary>
        /// A null from the cache counts as a miss, so an unknown id reaches the repository on every
        /// call even though the null result is stored.
        /// </summary>
        private User GetExternalId(string externalId)
        {
            var result = _cacheUser[externalId];
            if (result != null)
            {
                return result;
            }

            result = _userRepository.GetExternalId(externalId);
            _cacheUser.SetValue(externalId, result);
            return result;
        }


        /// <summary>
        /// Builds an authorization-code request with scope openid. The redirect goes back to
        /// {site}/auth.html, and GetAccessToken must send the same value. The state is a GUID in N
        /// format (32 hex digits) stored with the device uid as its value. A null deviceUid is
        /// stored too, but GetAuthResult rejects an empty deviceUid.
        /// </summary>
        public string GetRequestUrl(string referer = null, string deviceUid = null)
        {
            var redirectSite = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            var redirectUrl = GetRedirectUrl(redirectSite);
            var etdSettings = GetSettings();
            var clientId = System.Web.HttpUtility.UrlEncode(etdSettings.ClientId);
            var scope = "openid";
            // A random state, kept for the device (browser) that asked, which GetAuthResult checks.
            var state = Guid.NewGuid().ToString("N");
            _cache.SetValue(state, deviceUid);
            var oauthUrl =
                $"{etdSettings.KeyCloakUrl}/realms/{etdSettings.Realm}/protocol/{etdSettings.Protocol}/auth?response_type=code&client_id={clientId}&scope={scope}&redirect_uri={System.Web.HttpUtility.UrlEncode(redirectUrl)}" +
                $"&state={state}";
            return oauthUrl;
        }

        /// <summary>
        /// Shared by GetRequestUrl and GetAccessToken so both send an identical redirect_uri. OAuth
        /// requires the token request to repeat the value used in the authorization request.
        /// </summary>
        private static string GetRedirectUrl(string redirectSite)
        {
            return $"{redirectSite}/auth.html";
        }

        /// <summary>
        /// Every exception, including Unauthorized from a state mismatch or a failed token check,
        /// is caught, logged and returned as a response with only Error set. Callers therefore
        /// detect failure through Error. When accessToken is supplied, code and state are ignored
        /// and EtdAccessToken stays null.
        /// </summary>
        public OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state,
            ApiContext context)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "GetAuthResult etd auth {DeviceUid}", deviceUid);
            }

            try
            {
                OAuthAccessToken accessTokenInfo = null;
                // The authorization code is only exchanged when the caller did not already supply
                // an access token, and only for the device whose request GetRequestUrl gave this state.
                if (string.IsNullOrEmpty(accessToken))
                {
                    // Rejects a state that was never issued, one issued for a different device, or
                    // an empty device uid. A matched state stays in the cache after use.
                    if (string.IsNullOrEmpty(deviceUid) || _cache[state] != deviceUid)
                    {
                        throw new ApiException(ApiStatusCode.Unauthorized, "Invalid state");
                    }
                    accessTokenInfo = GetAccessToken(code, state);
                    accessToken = accessTokenInfo.AccessToken;
                }

                var result = Auth(deviceUid, accessToken, context);
                // Set after Auth so the response also carries the exchanged token details when the
                // code path was taken.
                result.EtdAccessToken = accessTokenInfo;
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Success GetAuthResult etd auth {DeviceUid}", deviceUid);
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                return new OAuthAuthResponse { Error = e.Message };
            }
        }

        /// <summary>
        /// Posts a form-encoded authorization_code grant to
        /// {KeyCloakUrl}/realms/{Realm}/protocol/{Protocol}/token. The client id and secret travel
        /// in the body, and every value is URL-encoded. The state parameter is not sent. Only the
        /// access token, expiry, scope and type are copied into the result.
        /// </summary>
        public OAuthAccessToken GetAccessToken(string code, string state)
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            var keyCloakUrl = GetSettings().KeyCloakUrl;
            var redirectUrl = GetRedirectUrl(siteUrl);
            var serviceAccount = GetSettings().ClientSecret;
            var serviceAccount2 = GetSettings().ClientId;
            var url =
                $"{keyCloakUrl}/realms/{GetSettings().Realm}/protocol/{GetSettings().Protocol}/token";
            
            var body =
                $"grant_type=authorization_code" +
                $"&code={System.Web.HttpUtility.UrlEncode(code)}&client_id={System.Web.HttpUtility.UrlEncode(serviceAccount2)}&redirect_uri={System.Web.HttpUtility.UrlEncode(redirectUrl)}&client_secret={System.Web.HttpUtility.UrlEncode(serviceAccount)}";
            var accessTokenInfoIn =
                JsonConvert.DeserializeObject<EtdAccessToken>(WebRequestHelper.PerformRequest(url,
                    "application/x-www-form-urlencoded",
                    "POST", body, null, 5000));

            // A null result, such as from an empty response body, throws Unauthorized with no
            // message.
            if (accessTokenInfoIn == null)
            {
                throw new ApiException(ApiStatusCode.Unauthorized);
            }
            var accessTokenInfo = new OAuthAccessToken
            {
                AccessToken = accessTokenInfoIn.access_token,
                ExpiresIn = accessTokenInfoIn.expires_in,
                Scope = accessTokenInfoIn.scope,
                TokenType = accessTokenInfoIn.token_type
            };
            return accessTokenInfo;
        }

        /// <summary>
        /// Fills user fields straight from the verified token's claims, ignoring any claim type not
        /// listed. A repeated claim type keeps its last value. etd_id goes through long.Parse and
        /// email_verified through bool.Parse, so a non-numeric id or a value other than true or
        /// false (any case) throws FormatException.
        /// </summary>
        public OAuthUserInfo GetUserInfoFromToken(string token)
        {
            if (!VerifyToken(token))
            {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token:VerifyToken");
            }
            var tokenInfo = new JsonWebToken(token);
            var result = new OAuthUserInfo();
            foreach (var c in tokenInfo.Claims)
            {
                switch (c.Type)
                {
                    case "esiaIdentifier":
                        result.EsiaIdentifier = c.Value;
                        break;
                    case "preferred_username":
                        result.PreferredUsername = c.Value;
                        break;
                    case "family_name":
                        result.Surname = c.Value;
                        result.FamilyName = c.Value;
                        break;
                    case "middle_name":
                        result.MiddleName = c.Value;
                        break;
                    case "given_name":
                        result.FirstName = c.Value;
                        break;
                    case "etd_id":
                        result.EtdId = long.Parse(c.Value);
                        break;
                    case "locale":
                        result.Locale = c.Value;
                        break;
                    case "sub":
                        result.Sub = c.Value;
                        break;
                    case "email_verified":
                        result.IsEmailVerified = bool.Parse(c.Value);
                        break;
                    case "gender":
                        result.Gender = c.Value;
                        break;
                    case "email":
                        result.Email = c.Value;
                        break;
                }
            }

            return result;
        }

        public string GetLogoutUrl()
        {
            return "";
        }
        
        /// <summary>
        /// Loaded once per instance. The active KeyCloak row is deserialized strictly. Without a
        /// usable row, the KeyCloakSettings configuration section is used and written back as a new
        /// active row, so later instances read it from the database. No error path fills the cache,
        /// so the next call tries again.
        /// </summary>
        public KeyCloakSettings GetSettings()
        {
            if (_keyCloakSettingsCached != null)
                return _keyCloakSettingsCached;

            var activeConfig = _authConfigurationRepository
                .GetActiveByType(AuthConfigurationType.KeyCloak);

            // 1) Nothing or empty JSON => fallback to "KeyCloakSettings" from IConfiguration
            if (activeConfig == null || string.IsNullOrEmpty(activeConfig.Json))
            {
                _logger.LogInformation("Unable to load keycloak configuration from DB");
                var sectionFromConfig = _configuration.GetSection("KeyCloakSettings");
                if (sectionFromConfig.Exists())
                {
                    var fallbackSettings = sectionFromConfig.Get<KeyCloakSettings>();
                    if (fallbackSettings != null)
                    {
                        // Re-publish in DB so it’s visible in the UI
                        var newEntity = new AuthConfiguration
                        {
                            Type = AuthConfigurationType.KeyCloak,
                            IsActive = true,
                            Json = JsonConvert.SerializeObject(fallbackSettings)
                        };
                        
                        var savedConfig = _authConfigurationRepository.Insert(newEntity);
                        // Relies on the Id returned by Insert, so the new row must be saved before
                        // this call.
                        _authConfigurationRepository.DeactivateAllExcept(AuthConfigurationType.KeyCloak, savedConfig.Id);

                        _keyCloakSettingsCached = fallbackSettings;
                        return fallbackSettings;
                    }

                    // We had a section in appsettings but couldn't parse
                    _logger.LogError("Unable to parse settings from file");
                    throw new ApiException(ApiStatusCode.Error);
                }

                // No DB config, no config fallback => hard error
                _logger.LogError("Unable to load KeyCloak configuration from settings");
                throw new ApiException(ApiStatusCode.Error);
            }

            // 2) We have non-empty JSON in DB
            var storedJson = activeConfig.Json;
            KeyCloakSettings parsedSettings = null;

            try
            {
                // MissingMemberHandling.Error throws on a JSON property with no matching member,
                // such as a misspelled key. Properties absent from the JSON are still allowed and
                // keep their defaults.
                parsedSettings = JsonConvert.DeserializeObject<KeyCloakSettings>(storedJson, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error
                });
            }
            catch (JsonSerializationException e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                throw new ApiException(ApiStatusCode.Error);
            }
            
            // A JSON literal null deserializes to null without throwing and is caught here.
            if (parsedSettings == null)
            {
                _logger.LogError("Unable to deserialize settings");
                throw new ApiException(ApiStatusCode.Error);
            }

            _keyCloakSettingsCached = parsedSettings;
            return _keyCloakSettingsCached;
        }
    }
}
