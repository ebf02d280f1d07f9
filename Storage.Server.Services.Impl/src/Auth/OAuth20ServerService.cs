/*
 * Issues, verifies and refreshes OAuth 2.0 and OpenID Connect JWTs signed with one server key, and
 * publishes that key's public half as a JWK set. Init loads the key material lazily on first use,
 * either from a configured certificate file or from a .crt/.key pair found in configured
 * directories. The encoder, decoder and verification keys it builds are then shared by all later
 * calls. Every issued access/refresh pair is also stored through the access token repository, and
 * validation checks that store before it checks the signature. When a signing key repository is
 * supplied, older public keys are kept there, so tokens signed before a key change still verify
 * until their retention window passes.
 */
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Users;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Storage.Server.Contracts.Models;
using System.Text;
using Microsoft.IdentityModel.Tokens;using System.Globalization;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Exceptions;
using JWT.Serializers;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;

namespace Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Service for work with OAuth 2.0 access tokens
    /// </summary>
    public sealed class OAuth20ServerService :  IOAuth20ServerService
    {
        /// <summary>
        /// Set last in Init; the unlocked check in Init tests whether this is null to decide
        /// whether keys still need loading.
        /// </summary>
        private JwtEncoder _jwtEncoder;
        /// <summary>
        /// Built from the same algorithm object as the encoder, so it checks signatures only
        /// against the current key; older keys are tried through VerifyWithPreviousKeys.
        /// </summary>
        private JwtDecoder _jwtDecoder;
        /// <summary>
        /// Base64 of the certificate's raw public key bytes, returned by GetPublicKey for clients
        /// that encrypt data for DeCrypt.
        /// </summary>
        private string _publicKey;
        /// <summary>
        /// RSA private key: taken from the certificate when a certificate file is used, otherwise
        /// the object that AutoInit imports the PEM into.
        /// </summary>
        private RSA _rsa;
        /// <summary>
        /// Non-null only when AutoInit read an EC private key from PEM; this switches Init to ES384
        /// and to an EC JWK.
        /// </summary>
        private ECDsa? _ecDsa;
        private JsonWebKey _jwk;
        /// <summary>
        /// RS256 or ES384 depending on the key type; also written into stored and published JWKs.
        /// </summary>
        private string _signingAlgorithm;
        /// <summary>
        /// Public keys used directly by TryReadIdTokenHint; after Init at most one of the two is
        /// set, matching the key type.
        /// </summary>
        private RSA? _verifyRsa;
        private ECDsa? _verifyEc;

        /// <summary>
        /// Each of these accessors runs Init before returning its field, so whichever public method
        /// touches a key first triggers loading, and a configuration error surfaces as an exception
        /// from that call.
        /// </summary>
        private JwtEncoder JwtEncoder
        {
            get
            {
                Init();
                return _jwtEncoder;
            }
        }

        private JwtDecoder JwtDecoder
        {
            get
            {
                Init();
                return _jwtDecoder;
            }
        }

        private RSA DeCrypter
        {
            get
            {
                Init();
                return _rsa;
            }
        }

        private string PublicKey
        {
            get
            {
                Init();
                return _publicKey;
            }
        }

        private JsonWebKey Jwk
        {
            get
            {
                Init();
                return _jwk;
            }
        }

        /// <summary>
        /// Optional; when null, key history is neither written nor read, and only the current key
        /// signs and verifies.
        /// </summary>
        private readonly IOAuthSigningKeyRepository? _signingKeyRepository;
        private readonly ILogger _logger;
        private readonly IOAuth20ServerSettings _settings;
        private readonly IUserService _userService;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IUserRepository _userRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// How long the previous-key list is cached before GetPreviousKeys queries the repository
        /// again.
        /// </summary>
        private static readonly TimeSpan PreviousKeysReloadInterval = TimeSpan.FromMinutes(5);
        private List<PreviousSigningKey> _previousKeys = new();
        /// <summary>
        /// MinValue makes the next GetPreviousKeys call reload; SyncSigningKeys resets it to
        /// MinValue after changing the history.
        /// </summary>
        private DateTime _previousKeysLoadedAt = DateTime.MinValue;
        /// <summary>
        /// Guards both the one-time key loading in Init and the reload of the previous-key cache.
        /// </summary>
        private readonly object _sync = new();

        public OAuth20ServerService(
            IOAuth20ServerSettings settings,
            IUserService userService,
            IAccessTokenRepository accessTokenRepository,
            IUserRepository userRepository,
            ILoggerFactory loggerFactory,
            IMessageSettingsService messageSettingsService,
            IOAuthSigningKeyRepository? signingKeyRepository = null
            )
        {
            // Only stores dependencies; no certificate or key is read here, so a bad key
            // configuration does not stop construction.
            _settings = settings;
            _userService = userService;
            _accessTokenRepository = accessTokenRepository;
            _userRepository = userRepository;
            _messageSettingsService = messageSettingsService;
            _signingKeyRepository = signingKeyRepository;
            _logger = loggerFactory.CreateLogger<OAuth20ServerService>();
        }

        /// <summary>
        /// Double-checked lazy initialization: the outer check skips the lock once the encoder
        /// exists, and the inner check stops two threads from loading keys twice.
        /// </summary>
        private void Init()
        {
            if (_jwtEncoder == null)
            {
                lock (_sync)
                {
                    if (_jwtEncoder == null)
                    {
                        X509Certificate2 cert;
                        // A configured certificate file takes precedence; when the setting is
                        // unset, the code goes straight to the directory lookup in AutoInit.
                        if (!String.IsNullOrEmpty(_settings.SigningCertificateFile))
                        {
                            var certPath = _settings.SigningCertificateFile!;
                            // A path that does not exist as given is retried relative to the
                            // application base directory, so a relative setting works whatever the
                            // working directory is.
                            if (!File.Exists(certPath))
                            {
                                var combined = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _settings.SigningCertificateFile!);
                                if (File.Exists(combined))
                                {
                                    certPath = combined;
                                }
                            }

                            // If neither form exists, the setting is ignored and AutoInit is used
                            // instead, which throws if its own settings are incomplete.
                            if (!File.Exists(certPath))
                            {
                                AutoInit(out cert);
                            }
                            else
                            {
                                // A blank or whitespace-only password opens the certificate
                                // without a password.
                                if (string.IsNullOrWhiteSpace(_settings.SigningCertificatePassword))
                                {
                                    cert = new X509Certificate2(certPath);
                                }
                                else
                                {
                                    cert = new X509Certificate2(certPath, (string?)_settings.SigningCertificatePassword);
                                }
                                // On this path the private key always comes from the certificate
                                // and is RSA; _ecDsa stays null, so signing uses RS256.
                                _rsa = cert.GetRSAPrivateKey();
                            }
                            
                        }
                        else
                        {
                            AutoInit(out cert);
                        }

                        // Taken after either branch, so the published key matches whichever
                        // certificate was loaded.
                        _publicKey = Convert.ToBase64String(cert.GetPublicKey());

                        // Built from the EC private key's public part when one was loaded,
                        // otherwise from the certificate's RSA public parameters;
                        // ExportParameters(false) leaves out the private values.
                        _jwk = _ecDsa != null
                            ? JsonWebKeyConverter.ConvertFromECDsaSecurityKey(new ECDsaSecurityKey(_ecDsa))
                            : JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(cert.GetRSAPublicKey()!.ExportParameters(false)));
                        // The key id is the certificate thumbprint, so replacing the certificate
                        // changes the kid that tokens carry and that SyncSigningKeys records.
                        _jwk.Kid = cert.Thumbprint;

                        _signingAlgorithm = _ecDsa != null ? SecurityAlgorithms.EcdsaSha384 : SecurityAlgorithms.RsaSha256;
                        _verifyRsa = _ecDsa == null ? cert.GetRSAPublicKey() : null;
                        _verifyEc = _ecDsa != null ? (ECDsa?)cert.GetECDsaPublicKey() : null;
                        // Must run after _jwk and _signingAlgorithm are set, because it stores
                        // both in the key history.
                        SyncSigningKeys();

                        var jsonSerializer = new JsonNetSerializer();
                        var base64Encoder = new JwtBase64UrlEncoder();
                        var utcDateTimeProvider = new UtcDateTimeProvider();
                        // During decoding the validator checks time claims such as exp against UTC
                        // time.
                        var validator = new JwtValidator(jsonSerializer, utcDateTimeProvider);

                        // One algorithm object serves both encoder and decoder: ES384 with the
                        // certificate's EC public key and the imported EC private key, or RS256
                        // with the certificate's RSA public key and _rsa.
                        var algorithm = _ecDsa != null
                            ? (IJwtAlgorithm)new ES384Algorithm(cert.GetECDsaPublicKey()!, _ecDsa)
                            : new RS256Algorithm(cert.GetRSAPublicKey()!, _rsa!);

                        _jwtDecoder = new JwtDecoder(jsonSerializer, validator, base64Encoder, algorithm);
                        // Assigned last because the unlocked check reads this field; every other
                        // field is set before it becomes non-null.
                        _jwtEncoder = new JwtEncoder(algorithm, jsonSerializer, base64Encoder);
                    }
                }               
            }
            
        }

        /// <summary>
        /// Looks for the certificate and the key as files in two configured directories; each
        /// directory must hold exactly one match.
        /// </summary>
        private void AutoInit(out X509Certificate2 cert)
        {
            // If either setting is blank, this fails before any file access.
            if (string.IsNullOrWhiteSpace(_settings.CertPath) || string.IsNullOrWhiteSpace(_settings.KeyPath))
            {
                throw new ApiException(ApiStatusCode.SystemError, "Set CertPath or KeyPath settings");
            }

            if (!Directory.Exists(_settings.CertPath) || !Directory.Exists(_settings.KeyPath))
            {
                throw new ApiException(ApiStatusCode.SystemError, "Not found cert or key file by default path. Set CertFile or KeyFile.");
            }

            // Only the top level of the directory is searched; zero files and two or more .crt
            // files are both errors, so an old certificate left beside a new one stops key
            // loading.
            var certFiles = Directory.GetFiles(_settings.CertPath, "*.crt").ToList();
            if (certFiles.Count == 0 || certFiles.Count > 1)
            {
                throw new ApiException(ApiStatusCode.SystemError, "Incorrect crt files count in " + _settings.CertPath);
            }

            var keyFiles = Directory.GetFiles(_settings.KeyPath, "*.key").ToList();
            if (keyFiles.Count == 0 || keyFiles.Count > 1)
            {
                throw new ApiException(ApiStatusCode.SystemError, "Incorrect key files count in " + _settings.KeyPath);
            }

            // The certificate supplies the public key and the thumbprint; on this path its private
            // key is not read, since the private key comes from the PEM file.
            cert = string.IsNullOrWhiteSpace(_settings.SigningCertificatePassword) ? new X509Certificate2(certFiles.First()) : new X509Certificate2(certFiles.First(), (string?)_settings.SigningCertificatePassword);

            var keyPem = File.ReadAllText(keyFiles.First());
            // The PEM text is tried first as an RSA key and, if that import throws, as an EC key.
            _rsa = RSA.Create();
            try
            {
                _rsa.ImportFromPem(keyPem);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Success load RSA private key from PEM");
                }
            }
            catch (Exception rsaEx)
            {
                try
                {
                    // Setting _ecDsa here is what makes Init choose ES384 and EC JWK output.
                    _ecDsa = ECDsa.Create();
                    _ecDsa.ImportFromPem(keyPem);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Success load EC private key from PEM");
                    }
                }
                catch (Exception ex)
                {
                    // When both imports fail, the RSA error is logged together with the EC error's
                    // message, and the EC exception is rethrown to whoever triggered Init.
                    _logger.LogError(rsaEx, "Unknown private key type. {ExMessage}", ex.Message);
                    throw;
                }
            }
            
        }
        /// <summary>
        /// Generate new authorization code
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public string GetAuthorizationCode(string clientId)
        {
            // The client id joined with a fresh GUID is hashed with SHA-512 (64 bytes). The Base64
            // text of that hash (88 characters) is itself base64url-encoded (118 characters), and
            // the first 63 characters are kept.
            var code = new ASCIIEncoding().GetBytes($"{clientId}_{Guid.NewGuid()}");
            var codeHash = SHA512.HashData(code);
            var sCode = Base64UrlEncoder.Encode(Convert.ToBase64String(codeHash)).Substring(0, 63);
            return sCode;
        }

        /// <summary>
        /// Every failure returns the same invalid_grant error object with tokens left null; only
        /// the blocked-user case is logged.
        /// </summary>
        public bool TryRefreshToken(string refreshToken, ApiContext context, out TokenPair tokens, out object outError)
        {
            tokens = null;
            outError = null;
            
            Payload payload;
            try
            {
                // Signature, format and expiry failures all end up in this catch, including
                // expired tokens that only an older key can verify.
                payload = DecodePayload<Payload>(refreshToken);
            }
            catch (Exception)
            {
                outError = new { error = "invalid_grant" };
                return false;
            }
                        
            //Checking refresh token
            if (payload.Type != "refresh")
            {
                // Access tokens carry Type "access", so they cannot be used as refresh tokens even
                // when their signature is valid.
                outError = new { error = "invalid_grant" };
                return false;
            }
                        
            // A token without exp skips this check and is limited only by the stored record's
            // status below.
            if (payload.Exp.HasValue)
            {
                if (payload.Exp.Value.UnixTimeStampToDateTime() < DateTime.UtcNow)
                {
                    outError = new { error = "invalid_grant" };
                    return false;
                }
            }

            var user = _userService.GetByIds(new List<long>(){payload.UserId}).FirstOrDefault();
            if (user == null)
            {
                outError = new { error = "invalid_grant" };
                return false;
            }

            if (user.IsAccessBlocked)
            {
                _logger.LogWarning("Refresh token rejected: user access is blocked. UserId:{UserId}; Status:{Status}", user.Id, user.Status);
                outError = new { error = "invalid_grant" };
                return false;
            }

            // The request context is attached so that GetTokens stores it, serialized, in the new
            // record's Ip field.
            user.ApiContext = context;

            //Checking that token is up-to-date and corresponding to this account
            var accessToken = _accessTokenRepository.GetByRefreshToken(refreshToken);
            // The refresh token must match a stored, still Active record of the same user; once
            // GetTokens marks that record Refreshed, a second use of the same refresh token fails
            // here.
            if (accessToken == null || accessToken.Status != AccessTokenStatus.Active || accessToken.UserId != payload.UserId)
            {
                outError = new { error = "invalid_grant" };
                return false;
            }
            // Client id and scope are carried over from the old refresh token's payload.
            tokens = GetTokens(user, accessToken, payload.ClientId, payload.Scope);
            
            return true;
        }

        public AuthClient GetClientData(ICollection<string> returnUris, string applicationKey, string name)
        {
            // Id and secret are independent random values; see GenerateSecureToken for their
            // length.
            string clientId = GenerateSecureToken(32);
            string clientSecret = GenerateSecureToken(32);
            
            // RedirectUrl is the first supplied URI, or null for an empty collection; all URIs go
            // through GetValidRedirectUrisJsonUrl.
            var client = new AuthClient
            {
                //Clients identifier and secret in string representation - it not link to Guid.NewGuid()
                ClientId = clientId, 
                ClientSecret = clientSecret, 
                ApplicationKey = applicationKey,
                Name = name,
                ValidRedirectUrisJson = returnUris.GetValidRedirectUrisJsonUrl(),
                RedirectUrl = returnUris.FirstOrDefault()
            };
            
            return client;
        }

        /// <summary>
        /// 32 random bytes give 44 Base64 characters, and encoding that text again as base64url
        /// gives a 59-character token without '+', '/' or '='.
        /// </summary>
        private static string GenerateSecureToken(int byteLength)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] tokenBytes = new byte[byteLength];
                rng.GetBytes(tokenBytes);

                string base64 = Convert.ToBase64String(tokenBytes);
                return Base64UrlEncoder.Encode(base64);
            }
        }

        /// <summary>
        /// Rotates a refresh: signs a new access/refresh pair, marks the old stored record
        /// Refreshed, and stores the new record with the old record's source, application id and
        /// system name.
        /// </summary>
        private TokenPair GetTokens(User user, AccessToken oldToken, string clientId, string? scope)
        {
            // AccessTokenExpiration is in hours here; for example, a setting of 2 puts both the
            // stored expiry and the exp claim 2 hours after now.
            var expired = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);
            JwtBuilder builder = new JwtBuilder();

            // Here ExternalId comes from the user's contact record, unlike in CreateToken.
            var payload = new Payload
            {
                Name = user.Name,
                UserId = user.Id,
                ExternalId = user.Contact.ExternalId,
                Type = "access",
                Exp = expired.ToUnixTime(),
                ClientId = clientId,
                Scope = scope
            };
            
            // The refresh payload has no ExternalId and takes its own lifetime from
            // RefreshTokenExpiration.
            var refreshPayload = new Payload
            {
                Name = user.Name,
                UserId = user.Id,
                Type = "refresh",
                Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime(),
                ClientId = clientId,
                Scope = scope
            };
            // Reading Jwk runs Init, so keys are loaded here at the latest; the kid lets verifiers
            // and VerifyWithPreviousKeys pick the right key.
            var header = new Dictionary<string, object>() { { "kid", Jwk.Kid } };

            var token = new TokenPair();
            // No key bytes are passed because the algorithm object already holds the asymmetric
            // key.
            token.AccessToken = JwtEncoder.Encode(header, payload, Array.Empty<byte>());
            token.RefreshToken = JwtEncoder.Encode(header, refreshPayload, Array.Empty<byte>());
           
            // The old record is updated before the new one is added, so the refresh token just
            // used no longer matches an Active record.
            oldToken.Status = AccessTokenStatus.Refreshed;
            oldToken.ExpiredAt = AccessTokenValidity.GetRefreshedExpiration(DateTime.UtcNow);
            _accessTokenRepository.Update(oldToken);
            
            var tokenEntity = new AccessToken()
            {
                UserId = user.Id,
                Source = oldToken.Source,
                ExpiredAt = expired,
                ApplicationId = oldToken.ApplicationId,
                SystemName = oldToken.SystemName,
                Token = token.AccessToken,
                RefreshToken = token.RefreshToken,
                Status = AccessTokenStatus.Active,
                Ip = user.ApiContext != null ? JsonConvert.SerializeObject(user.ApiContext) : null
            };

            _accessTokenRepository.Add(tokenEntity);

            // A refresh counts as a login for the user's last-login date.
            _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
            return token;
        }
        
        /// <summary>
        /// Overload that discards the stored token entity.
        /// </summary>
        public bool ValidateToken(string token, out Payload payload, out string message)
        {
            return ValidateToken(token, out payload, out message, out _);
        }


        /// <summary>
        /// Checks run in this order: non-empty token, stored record acceptable per
        /// AccessTokenValidity, signature (current key, then previous keys), exp, and finally that
        /// the user exists and is not blocked. tokenEntity is filled as soon as it is looked up, so
        /// a caller still gets it when a later check fails.
        /// </summary>
        public bool ValidateToken(string token, out Payload payload, out string message, out AccessToken tokenEntity)
        {
            payload = null;
            message = string.Empty;
            tokenEntity = null;
            
            if (string.IsNullOrEmpty(token))
            { message = "Token is empty"; return false; }
            
            //Checking that token not disabled
            tokenEntity = _accessTokenRepository.Get(token);
            // The store lookup comes first, so a token that was never issued, or whose record is
            // no longer acceptable, is rejected without decoding.
            if (tokenEntity == null || !AccessTokenValidity.IsStatusAcceptable(tokenEntity, DateTime.UtcNow))
            { message = "Token is disabled"; return false; }

            try
            {
                payload = DecodePayload<Payload>(token);
            }
            catch (SignatureVerificationException)
            {
                // Also reached for an expired token that only a previous key verified, because
                // DecodePayload reports that case as a signature failure.
                message = "Not valid signature";
                return false;
            }
            catch (Exception ex)
            {
                // Any other decode error is logged as a warning and returns false with an empty
                // message.
                _logger.LogWarning(ex, "Validate OAuth20 token error,{ExMessage}", ex.Message); 
                return false;
            }
            
            // Tokens without exp pass this check.
            if (payload.Exp.HasValue)
            {
                if (payload.Exp.Value.UnixTimeStampToDateTime() < DateTime.UtcNow)
                {
                    message = "Refresh token expired"; return false;
                }
            }

            // A user who was removed or blocked after the token was issued is rejected even though
            // the token itself verifies.
            var user = _userService.GetByIds(new List<long> { payload.UserId }).FirstOrDefault();
            if (user == null || user.IsAccessBlocked)
            { message = "User access is blocked"; return false; }

            return true;
        }

        public AccessToken CreateToken(User user, Application application)
        {
            return CreateToken(user, application, null);
        }

        /// <summary>
        /// Issues a fresh pair for a login rather than a refresh: no record is marked Refreshed,
        /// and Source is always OAuth2.
        /// </summary>
        public AccessToken CreateToken(User user, Application application, string? restrictedClientId, string? scope = null)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            if (user == null)
                throw new ArgumentNullException("user");

            var expired = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);
            // ExternalId falls back in order: Email if set, else Login when it passes the email
            // check, else Login plus "@" plus the "domain" message setting; for example, login
            // user1 with domain D gives user1@D.
            var externalId = string.IsNullOrWhiteSpace(user.Email)
                ? (StringHelper.IsValidEmail(user.Login)
                    ? user.Login
                    : user.Login + "@" + _messageSettingsService.GetByKey("domain"))
                : user.Email;
        

            // ClientId is null for the shorter overloads; GetRestrictedClientId later reads this
            // claim back.
            var payload = new Payload
            {
                Name = user.Name,
                UserId = user.Id,
                ExternalId = externalId,
                Type = "access",
                Exp = expired.ToUnixTime(),
                ClientId = restrictedClientId,
                Scope = scope
            };
                    
            var refreshPayload = new Payload
            {
                Name = user.Name,
                UserId = user.Id,
                Type = "refresh",
                Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime(),
                ClientId = restrictedClientId,
                Scope = scope
            };

            var header = new Dictionary<string, object>() { { "kid", Jwk.Kid } };
            // The request context, when set, is stored as JSON in the Ip field.
            var ip = user.ApiContext != null ? JsonConvert.SerializeObject(user.ApiContext) : null;
            var accessToken = JwtEncoder.Encode(header, payload, Array.Empty<byte>());
            var refreshToken = JwtEncoder.Encode(header, refreshPayload, Array.Empty<byte>());

            var tokenEntity = new AccessToken
            {
                UserId = user.Id,
                Source = AccessTokenSource.OAuth2,
                ExpiredAt = expired,
                ApplicationId = application.Id,
                SystemName = application.Name,
                Token = accessToken,
                RefreshToken = refreshToken,
                Status = AccessTokenStatus.Active,
                Ip = ip
            };
         
            // Stored before returning so that ValidateToken and TryRefreshToken can find the
            // record by token value.
            _accessTokenRepository.Add(tokenEntity);
            _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
            return tokenEntity;
        }

        public AccessToken CreateToken(long userId, Application application, ApiContext context)
        {
            return CreateToken(userId, application, context, null);
        }

        public AccessToken CreateToken(long userId, Application application, ApiContext context, string? restrictedClientId, string? scope = null)
        {
            // An unknown user id is raised as an IncorrectData error rather than returned as null.
            var user = _userService.GetByIds(new List<long>(){userId}).FirstOrDefault();
            if (user == null)
                throw new ApiException(ApiStatusCode.IncorrectData, "User doesn't exists");
            user.ApiContext = context;
            return CreateToken(user, application, restrictedClientId, scope);
        }

        public string? GetRestrictedClientId(string? token)
        {
            if (string.IsNullOrEmpty(token))
                return null;
            try
            {
                // Decoding verifies the signature, so a forged or foreign token yields null rather
                // than the client id it claims; non-JWT tokens are logged only at debug level.
                return DecodePayload<Payload>(token)?.ClientId;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Token is not OAuth JWT: {Message}", ex.Message);
                return null;
            }
        }
        
        public int AccessTokenExpiration()
        {
            // The setting is in hours and the result in seconds; for example, 2 gives 7200.
            return _settings.AccessTokenExpiration * 3600;
        }


        public string GetPublicKey()
        {
            // Reading PublicKey runs Init.
            return PublicKey;
        }

        public string DeCrypt(byte[] bytes)
        {
            // Decrypts with the server's RSA private key using OAEP with SHA-256 and reads the
            // result as UTF-8; the input must have been encrypted with the key from GetPublicKey
            // using that padding.
            var data = DeCrypter.Decrypt(bytes, RSAEncryptionPadding.OaepSHA256);
            return Encoding.UTF8.GetString(data);
        }

        public JsonWebKey GetJwk()
        {
            return Jwk;
        }

        public string GetIssuer()
        {
            // Trailing slashes are removed so the value written by CreateIdToken and the value
            // compared in TryReadIdTokenHint agree; a null setting gives an empty string.
            return (_messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault) ?? string.Empty).TrimEnd('/');
        }

        public string GetSigningAlgorithm()
        {
            Init();
            // Init is called explicitly because _signingAlgorithm has no lazy accessor.
            return _signingAlgorithm;
        }

        public IDictionary<string, object> GetJwks()
        {
            var keys = new List<object>();
            // The current key comes first, then the stored public JWKs of the cached previous
            // keys, so clients using this set can still verify tokens signed before a key change.
            keys.Add(BuildPublicJwk(Jwk, GetSigningAlgorithm()));
            keys.AddRange(GetPreviousKeys().Select(k => k.PublicJwk));
            return new Dictionary<string, object>() { { "keys", keys } };
        }

        /// <summary>
        /// Publish current key in history and retire stale ones.
        /// Private key bytes are never leaving the instance.
        /// </summary>
        private void SyncSigningKeys()
        {
            // Without a repository there is no history, and GetPreviousKeys keeps returning the
            // empty initial list.
            if (_signingKeyRepository == null)
            {
                return;
            }
            try
            {
                var now = DateTime.UtcNow;
                // Runs on every Init, so the same kid is offered again each time the service loads
                // keys from the same certificate.
                _signingKeyRepository.AddIfNotExists(new OAuthSigningKey
                {
                    Kid = _jwk.Kid,
                    Alg = _signingAlgorithm,
                    PublicJwk = JsonConvert.SerializeObject(BuildPublicJwk(_jwk, _signingAlgorithm)),
                    CreatedAt = now
                });
                // All other keys are passed to RetireOthers with the same timestamp used for the
                // new record.
                _signingKeyRepository.RetireOthers(_jwk.Kid!, now);
                // Retention is the longer of the two token lifetimes in hours; for example,
                // refresh 720 and access 1 deletes keys retired more than 720 hours ago, when no
                // token they signed can still be unexpired.
                _signingKeyRepository.DeleteRetiredBefore(now.AddHours(-Math.Max(_settings.RefreshTokenExpiration, _settings.AccessTokenExpiration)));
                // Makes the next GetPreviousKeys call reload so it sees this change.
                _previousKeysLoadedAt = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                // History failures are logged and swallowed, so signing with the current key still
                // works.
                _logger.LogWarning(ex, "OAuth signing keys history is unavailable: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Cached list of verifiers for keys other than the current one, reloaded at most every
        /// five minutes; the double check under _sync lets only one thread query the repository at
        /// a time.
        /// </summary>
        private List<PreviousSigningKey> GetPreviousKeys()
        {
            // Runs Init first so that _jwk is set for the kid comparison and SyncSigningKeys has
            // already run.
            Init();
            if (_signingKeyRepository == null)
            {
                return _previousKeys;
            }
            if (DateTime.UtcNow - _previousKeysLoadedAt < PreviousKeysReloadInterval)
            {
                return _previousKeys;
            }
            lock (_sync)
            {
                if (DateTime.UtcNow - _previousKeysLoadedAt < PreviousKeysReloadInterval)
                {
                    return _previousKeys;
                }
                try
                {
                    // Keeps keys that were never retired or were retired within the retention
                    // window; the current kid is excluded because the decoder already covers it.
                    var retention = DateTime.UtcNow.AddHours(-Math.Max(_settings.RefreshTokenExpiration, _settings.AccessTokenExpiration));
                    // Records whose stored JWK cannot be turned into a key become null in
                    // TryCreate and are dropped here.
                    _previousKeys = _signingKeyRepository.GetAll()
                        .Where(k => !string.Equals(k.Kid, _jwk.Kid, StringComparison.Ordinal) && (k.RetiredAt == null || k.RetiredAt.Value >= retention))
                        .Select(PreviousSigningKey.TryCreate)
                        .Where(k => k != null)
                        .ToList()!;
                }
                catch (Exception ex)
                {
                    // On failure the last good list is kept, and the timestamp below is still
                    // updated, so the next attempt waits another five minutes.
                    _logger.LogWarning(ex, "OAuth signing keys history is unavailable: {Message}", ex.Message);
                }
                _previousKeysLoadedAt = DateTime.UtcNow;
                return _previousKeys;
            }
        }

        /// <summary>
        /// Decodes with the current key first; only a signature failure falls back to previous
        /// keys, and other decode errors propagate unchanged.
        /// </summary>
        private T DecodePayload<T>(string token)
        {
            try
            {
                return JwtDecoder.DecodeToObject<T>(token);
            }
            catch (SignatureVerificationException)
            {
                var json = VerifyWithPreviousKeys(token);
                if (json == null)
                {
                    // No previous key matched, so the original exception is rethrown.
                    throw;
                }
                var raw = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                var exp = raw?.GetValueOrDefault("exp");
                // The fallback path bypasses the library validator, so exp is checked here in Unix
                // seconds; an exp before now is reported as a signature failure.
                if (exp != null && Convert.ToInt64(exp, CultureInfo.InvariantCulture) < DateTimeExtensions.ToUnixTime(DateTime.UtcNow))
                {
                    throw new SignatureVerificationException("Token has expired");
                }
                // Only exp is checked on this path; the payload is deserialized from the JSON that
                // a previous key verified.
                return JsonConvert.DeserializeObject<T>(json)!;
            }
        }

        /// <summary>
        /// Returns the decoded payload JSON when a previous key verifies the token's signature,
        /// otherwise null; it checks no claims.
        /// </summary>
        private string? VerifyWithPreviousKeys(string? token)
        {
            var keys = GetPreviousKeys();
            if (keys.Count == 0 || string.IsNullOrEmpty(token))
            {
                return null;
            }
            // A compact JWS has header, payload and signature separated by dots; any other shape
            // is not tried.
            var segments = token.Split('.');
            if (segments.Length != 3)
            {
                return null;
            }
            try
            {
                var header = JsonConvert.DeserializeObject<Dictionary<string, object>>(Base64UrlEncoder.Decode(segments[0]));
                var kid = header?.GetValueOrDefault("kid") as string;
                // The signed bytes are the header and payload segments joined by a dot, in ASCII,
                // exactly as they appear in the token.
                var signingInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
                var signature = Base64UrlEncoder.DecodeBytes(segments[2]);
                foreach (var key in keys)
                {
                    // With a kid in the header, only the key with that kid is tried; without one,
                    // every previous key is tried in order.
                    if (!string.IsNullOrEmpty(kid) && !string.Equals(kid, key.Kid, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (key.Verify(signingInput, signature))
                    {
                        return Base64UrlEncoder.Decode(segments[1]);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
            {
                _logger.LogDebug(ex, "Token is not verified by previous keys: {Message}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Copies only public members: kty, use, alg and kid, plus crv, x and y for EC keys, or n
        /// and e for any other key type.
        /// </summary>
        private static Dictionary<string, object?> BuildPublicJwk(JsonWebKey jwk, string alg)
        {
            var map = new Dictionary<string, object?>()
            {
                { "kty", jwk.Kty },
                { "use", "sig" },
                { "alg", alg },
                { "kid", jwk.Kid }
            };
            if (string.Equals(jwk.Kty, "EC", StringComparison.Ordinal))
            {
                map["crv"] = jwk.Crv;
                map["x"] = jwk.X;
                map["y"] = jwk.Y;
            }
            else
            {
                map["n"] = jwk.N;
                map["e"] = jwk.E;
            }
            return map;
        }

        /// <summary>
        /// Signed OpenID Connect id_token - header with kid, claims with the issuer url
        /// </summary>
        public string CreateIdToken(User user, Guid subject, string clientId, string? nonce, ICollection<string>? scopes, ICollection<string>? groups = null)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // iat and exp are Unix seconds, and exp uses the access token lifetime (1 hour gives
            // iat + 3600); aud is the single client id string, which TryReadIdTokenHint reads back
            // as a string.
            var now = DateTime.UtcNow;
            var claims = new Dictionary<string, object>()
            {
                { "iss", GetIssuer() },
                { "sub", subject.ToString() },
                { "aud", clientId },
                { "iat", now.ToUnixTime() },
                { "exp", now.AddSeconds(AccessTokenExpiration()).ToUnixTime() }
            };
            if (!String.IsNullOrEmpty(nonce))
            {
                claims["nonce"] = nonce;
            }
            // Scope-driven claims are added after the registered ones; GetUserClaims only produces
            // name, preferred_username, email and groups, so none of them overwrite iss, sub, aud,
            // iat, exp or nonce.
            foreach (var pair in GetUserClaims(user, scopes, groups))
            {
                claims[pair.Key] = pair.Value;
            }

            var header = new Dictionary<string, object>() { { "kid", Jwk.Kid } };
            // Unlike access tokens, the id_token is not stored in the access token repository.
            return JwtEncoder.Encode(header, claims, Array.Empty<byte>());
        }

        public AccessToken? GetAccessTokenByRefreshToken(string? refreshToken)
        {
            // Returns null for a null or empty refresh token without querying the store.
            if (!String.IsNullOrEmpty(refreshToken)) return _accessTokenRepository.GetByRefreshToken(refreshToken);
            return null;
        }

        /// <summary>
        /// OIDC RP-Initiated Logout id_token_hint: a signature-verified token issued by this server
        /// </summary>
        public bool TryReadIdTokenHint(string idToken, out string? clientId, out string? subject)
        {
            // Verifies with the current public key, then with previous keys, then requires iss to
            // equal GetIssuer; exp is not checked. Succeeds only when aud and sub are both
            // non-empty strings.
            clientId = null;
            subject = null;
            if (String.IsNullOrEmpty(idToken))
            {
                return false;
            }
            var segments = idToken.Split('.');
            if (segments.Length != 3)
            {
                return false;
            }
            // Needed because the verification keys are read straight from fields, not through lazy
            // properties.
            Init();            
            try
            {
                var signingInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
                var signature = Base64UrlEncoder.DecodeBytes(segments[2]);
                // ES384 verifies with SHA-384 and the EC key, RS256 with SHA-256 and PKCS#1 v1.5
                // padding; if neither key is set the result is false, and the previous keys are
                // tried next.
                var verified = _verifyEc != null
                    ? _verifyEc.VerifyData(signingInput, signature, HashAlgorithmName.SHA384)
                    : _verifyRsa != null && _verifyRsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var json = verified ? Base64UrlEncoder.Decode(segments[1]) : VerifyWithPreviousKeys(idToken);
                if (json == null)
                {
                    return false;
                }
                var claims = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                // Ordinal comparison: the issuer must match exactly, after GetIssuer trims
                // trailing slashes.
                if (claims == null || !String.Equals(claims.GetValueOrDefault("iss") as string, GetIssuer(), StringComparison.Ordinal))
                {
                    return false;
                }
                // An aud sent as a JSON array is not a string, so it yields null and the hint
                // fails.
                clientId = claims.GetValueOrDefault("aud") as string;
                subject = claims.GetValueOrDefault("sub") as string;
                return !String.IsNullOrEmpty(clientId) && !String.IsNullOrEmpty(subject);
            }
            catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
            {
                _logger.LogWarning(ex, "Invalid id_token_hint: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Claims of the user projected by the requested scopes:
        /// profile - display name and login, email - e-mail, groups - group names.
        /// </summary>
        public IDictionary<string, object> GetUserClaims(User user, ICollection<string>? scopes, ICollection<string>? groups = null)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // A null scope collection means all claims; otherwise each group of claims needs its
            // scope name in the collection.
            var claims = new Dictionary<string, object>();
            if (scopes == null || scopes.Contains("profile"))
            {
                if (!String.IsNullOrEmpty(user.Name))
                {
                    claims["name"] = user.Name;
                }
                if (!String.IsNullOrEmpty(user.Login))
                {
                    claims["preferred_username"] = user.Login;
                }
            }
            if (scopes == null || scopes.Contains("email"))
            {
                // Email falls back to Login only when Login passes the email check; unlike
                // CreateToken, no domain is appended.
                var email = !String.IsNullOrWhiteSpace(user.Email) ? user.Email : StringHelper.IsValidEmail(user.Login) ? user.Login : null;
                if (!String.IsNullOrEmpty(email))
                {
                    claims["email"] = email;
                }
            }
            if (scopes == null || scopes.Contains("groups"))
            {
                // groups is emitted only when the caller supplies a list, even with the groups
                // scope; an empty list gives an empty array.
                if (groups != null)
                {
                    claims["groups"] = groups.ToArray();
                }
            }
            return claims;
        }

        /// <summary>
        /// Verifier rebuilt from a stored public JWK, paired with the hash named by the stored alg.
        /// </summary>
        private sealed class PreviousSigningKey
        {
            public string? Kid { get; private init; }
            public Dictionary<string, object?>? PublicJwk { get; private init; }
            private RSA? Rsa { get; init; }
            private ECDsa? Ec { get; init; }
            private HashAlgorithmName Hash { get; init; }

            public bool Verify(byte[] data, byte[] signature)
            {
                // EC keys verify with the stored hash, RSA keys with the stored hash and PKCS#1
                // v1.5 padding; a key with neither returns false.
                return Ec != null ? Ec.VerifyData(data, signature, Hash) : Rsa != null && Rsa.VerifyData(data, signature, Hash, RSASignaturePadding.Pkcs1);
            }

            /// <summary>
            /// Returns null instead of throwing for bad JSON, unsupported curves, missing x, y, n
            /// or e members, or invalid key parameters; GetPreviousKeys drops those nulls.
            /// </summary>
            public static PreviousSigningKey? TryCreate(OAuthSigningKey key)
            {
                try
                {
                    var jwk = JsonConvert.DeserializeObject<Dictionary<string, object?>>(key.PublicJwk);
                    if (jwk == null)
                    {
                        return null;
                    }
                    // kty EC selects the curve from crv; any other kty is read as RSA.
                    if (string.Equals(jwk.GetValueOrDefault("kty") as string, "EC", StringComparison.Ordinal))
                    {
                        var crv = jwk.GetValueOrDefault("crv") as string;
                        var curve = crv switch
                        {
                            "P-256" => ECCurve.NamedCurves.nistP256,
                            "P-384" => ECCurve.NamedCurves.nistP384,
                            "P-521" => ECCurve.NamedCurves.nistP521,
                            _ => throw new ArgumentException("Unsupported curve " + crv)
                        };
                        var ec = ECDsa.Create(new ECParameters
                        {
                            Curve = curve,
                            Q = new ECPoint
                            {
                                X = Base64UrlEncoder.DecodeBytes(jwk["x"] as string),
                                Y = Base64UrlEncoder.DecodeBytes(jwk["y"] as string)
                            }
                        });
                        // When the stored alg is not recognized, EC keys fall back to SHA-384 and
                        // RSA keys to SHA-256, matching the ES384 and RS256 this service signs
                        // with.
                        return new PreviousSigningKey { Kid = key.Kid, PublicJwk = jwk, Ec = ec, Hash = HashForAlg(key.Alg, HashAlgorithmName.SHA384) };
                    }
                    var rsa = RSA.Create(new RSAParameters
                    {
                        Modulus = Base64UrlEncoder.DecodeBytes(jwk["n"] as string),
                        Exponent = Base64UrlEncoder.DecodeBytes(jwk["e"] as string)
                    });
                    return new PreviousSigningKey { Kid = key.Kid, PublicJwk = jwk, Rsa = rsa, Hash = HashForAlg(key.Alg, HashAlgorithmName.SHA256) };
                }
                catch (Exception ex) when (ex is JsonException or CryptographicException or ArgumentException or FormatException or KeyNotFoundException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Maps the JWS alg name to its hash; for example, ES256 gives SHA-256, and an unknown
            /// name gives the fallback.
            /// </summary>
            private static HashAlgorithmName HashForAlg(string alg, HashAlgorithmName fallback)
            {
                return alg switch
                {
                    "RS256" or "ES256" => HashAlgorithmName.SHA256,
                    "RS384" or "ES384" => HashAlgorithmName.SHA384,
                    "RS512" or "ES512" => HashAlgorithmName.SHA512,
                    _ => fallback
                };
            }
        }
        
    }
}
