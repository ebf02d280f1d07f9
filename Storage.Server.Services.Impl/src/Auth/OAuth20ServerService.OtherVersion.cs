/*
 * Issues, checks and renews signed JWT access and refresh tokens, records each issued pair in the
 * access-token repository, and exposes the signing public key, its JWK form, RSA decryption and
 * new client credentials. Each lazy property calls Init, which under a double-checked lock loads a
 * certificate file or, failing that, a PEM certificate and key pair through AutoInit, then builds
 * one shared encoder and decoder. CreateToken issues the first pair; TryRefreshToken checks a
 * refresh token and GetTokens replaces its stored record. ValidateToken needs both a stored
 * non-Disabled record and a token that decodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using JWT;
using JWT.Algorithms;
using JWT.Exceptions;
using JWT.Serializers;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Auth
{
      /// <summary>
      /// Pair of encoded JWT strings returned by a refresh; CreateToken instead returns the same
      /// two strings inside an AccessToken record.
      /// </summary>
      public sealed class TokenPair
      {
            public string AccessToken { get; set; }

            public string RefreshToken { get; set; }
      }
      
      /// <summary>
      /// Claims object serialized into and read back from each JWT; Type is "access" or "refresh",
      /// Exp holds a Unix timestamp made by ToUnixTime and read by UnixTimeStampToDateTime, and
      /// refresh payloads leave ExternalId unset.
      /// </summary>
      public sealed class Payload
      {
            public string Name { get; set; }
            
            public long UserId { get; set; }

            public string ExternalId { get; set; }

            public long? Exp { get; set; }

            public string Type { get; set; }
      }
      
      public sealed class OAuth20ServerService : IOAuth20ServerService
      {
            /// <summary>
            /// Set last in Init and used as the marker that initialization finished; it stays null
            /// if Init throws, so the next access tries again.
            /// </summary>
            private JwtEncoder _jwtEncoder;
            
            private JwtDecoder _jwtDecoder;

            private string _publicKey;

            /// <summary>
            /// Private RSA key used for RS256 signing and by DeCrypt; in AutoInit it is created
            /// before the key type is known.
            /// </summary>
            private RSA _rsa;

            /// <summary>
            /// Non-null only after AutoInit loaded an EC key; its presence switches signing to
            /// ES384 and the JWK to EC form.
            /// </summary>
            private ECDsa _ecDsa;
            
            private readonly ILogger _logger;
            
            /// <summary>
            /// Lock guarding the one-time setup in Init.
            /// </summary>
            private readonly object _sync = new object();
            
            private readonly IOAuth20ServerSettings _settings;
            
            private readonly IUserService _userService;
            
            private readonly IAccessTokenRepository _accessTokenRepository;
            
            private readonly IUserRepository _userRepository;

            private readonly IMessageSettingsService _messageSettingsService;

            /// <summary>
            /// Each lazy property below calls Init before returning its field, so the first reader
            /// pays for loading keys and may receive an ApiException or a cryptography exception
            /// from it.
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
            
            private JsonWebKey _jwk;

            private JsonWebKey Jwk
            {
                  get
                  {
                        Init();

                        return _jwk;
                  }
            }
            
            /// <summary>
            /// Only stores dependencies; no key material is loaded until a lazy property is first
            /// read.
            /// </summary>
            public OAuth20ServerService(
                  IOAuth20ServerSettings settings, 
                  IUserService userService, 
                  IAccessTokenRepository accessTokenRepository, 
                  IUserRepository userRepository, 
                  ILoggerFactory loggerFactory,
                  IMessageSettingsService messageSettingsService)
            {
                  _settings = settings;
                  _userService = userService;
                  _accessTokenRepository = accessTokenRepository;
                  _userRepository = userRepository;
                  _messageSettingsService = messageSettingsService;
                  _logger = loggerFactory.CreateLogger<OAuth20ServerService>();
            }
            
            /// <summary>
            /// need for safe resolve all dependency services
            /// and only regular initial file certificate
            /// </summary>
            private void Init()
            {
                  // The outer check skips the lock once set up; the inner check stops a thread
                  // that waited on the lock from loading keys a second time.
                  if (_jwtEncoder == null)
                  {
                        lock (_sync)
                        {
                              if (_jwtEncoder == null)
                              {
                                    X509Certificate2 cert;
                                    
                                    // A configured file is tried as given, then relative to the
                                    // application base directory; if neither exists the code falls
                                    // back to the PEM directories instead of failing.
                                    if (!string.IsNullOrEmpty(_settings.SigningCertificateFile))
                                    {
                                          var path = _settings.SigningCertificateFile;

                                          if (!File.Exists(path))
                                          {
                                                var path2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _settings.SigningCertificateFile);

                                                if (File.Exists(path2))
                                                {
                                                      path = path2;
                                                }
                                          }
                                          
                                          if (!File.Exists(path))
                                          {
                                                AutoInit(out cert);

                                                _publicKey = Convert.ToBase64String(cert.GetPublicKey());
                                          }
                                          else
                                          {
                                                // A blank or whitespace password means the
                                                // certificate is loaded without one.
                                                if (string.IsNullOrWhiteSpace(_settings.SigningCertificatePassword))
                                                {
                                                      cert = new X509Certificate2(path);
                                                }
                                                else
                                                {
                                                      cert = new X509Certificate2(path, _settings.SigningCertificatePassword);
                                                }

                                                // Only the RSA private key is taken and _ecDsa is
                                                // not set here, so this branch selects RS256.
                                                _rsa = cert.GetRSAPrivateKey();
                                                
                                                _publicKey = Convert.ToBase64String(cert.GetPublicKey());
                                          }
                                    }
                                    else
                                    {
                                          AutoInit(out cert);

                                          _publicKey = Convert.ToBase64String(cert.GetPublicKey());
                                    }

                                    // The JWK describes the certificate's RSA public key unless an
                                    // EC key was loaded, in which case it is built from that EC
                                    // key.
                                    _jwk = _ecDsa == null
                                          ? JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(cert.GetRSAPublicKey().ExportParameters(false)))
                                          : JsonWebKeyConverter.ConvertFromECDsaSecurityKey(new ECDsaSecurityKey(_ecDsa));

                                    var dotnetJwt = new JsonNetSerializer();
                                    var urlEncoder = new JwtBase64UrlEncoder();
                                    var validator = new JwtValidator(dotnetJwt, new UtcDateTimeProvider());

                                    // Encoder and decoder share this algorithm, so tokens are
                                    // verified with the same key pair they are signed with.
                                    IJwtAlgorithm algorithm = _ecDsa != null 
                                          ? new ES384Algorithm(cert.GetECDsaPublicKey(), _ecDsa) 
                                          : new RS256Algorithm(cert.GetRSAPublicKey(), _rsa);
                                    
                                    _jwtDecoder = new JwtDecoder(dotnetJwt, validator, urlEncoder, algorithm);

                                    // Assigned last because the null checks above test this field.
                                    _jwtEncoder = new JwtEncoder(algorithm, dotnetJwt, urlEncoder);
                              }
                        }
                  }
            }
            
            /// <summary>
            /// Requires both directory settings non-blank, both directories present and exactly one
            /// *.crt and one *.key file, else throws ApiException with InternalServerError; loads
            /// the *.crt, with the password when set, and reads the *.key as PEM text.
            /// </summary>
            private void AutoInit(out X509Certificate2 cert)
            {
                  //validate options
                  if (string.IsNullOrWhiteSpace(_settings.CertPath) || string.IsNullOrWhiteSpace(_settings.KeyPath))
                  {
                        throw new ApiException(
                              Common.Consts.ApiStatusCode.InternalServerError,
                              $"Set CertPath or KeyPath settings");
                  }

                  if (!Directory.Exists(_settings.CertPath) || !Directory.Exists(_settings.KeyPath))
                  {
                        throw new ApiException(
                              Common.Consts.ApiStatusCode.InternalServerError,
                              $"Not found cert or key file by default path. Set CertFile or KeyFile.");
                  }

                  // Directory.GetFiles searches only the top directory, so files in subdirectories
                  // are not counted.
                  var crtFiles = Directory.GetFiles(_settings.CertPath, "*.crt").ToList();

                  if (crtFiles.Count == 0 || crtFiles.Count > 1)
                  {
                        throw new ApiException(
                              Common.Consts.ApiStatusCode.InternalServerError,
                              $"Incorrect crt files count in {_settings.CertPath}");
                  }

                  var keyFiles = Directory.GetFiles(_settings.KeyPath, "*.key").ToList();

                  if (keyFiles.Count == 0 || keyFiles.Count > 1)
                  {
                        throw new ApiException(
                              Common.Consts.ApiStatusCode.InternalServerError,
                              $"Incorrect key files count in {_settings.KeyPath}");
                  }
                  //try load private key type, RSA or ECDSA
                  //init cert
                  cert = string.IsNullOrWhiteSpace(_settings.SigningCertificatePassword) 
                        ? new X509Certificate2(crtFiles.First()) 
                        : new X509Certificate2(crtFiles.First(), _settings.SigningCertificatePassword);

                  var keyText = File.ReadAllText(keyFiles.First());
                  // RSA is tried first; an import failure falls through to ECDSA.
                  _rsa = RSA.Create();

                  try
                  {
                        _rsa.ImportFromPem(keyText);

                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                              _logger.LogInformation("Success load RSA private key from PEM");
                        }
                  }
                  catch (Exception ex)
                  {
                        try
                        { 
                              _ecDsa = ECDsa.Create();
                              
                              _ecDsa.ImportFromPem(keyText);

                              if (_logger.IsEnabled(LogLevel.Information))
                              {
                                    _logger.LogInformation("Success load EC private key from PEM");
                              }
                        }
                        catch (Exception ex2)
                        {
                              // Logs the RSA import exception together with the EC failure
                              // message; the bare throw rethrows the ECDSA import exception.
                              _logger.LogError(ex, "Unknown private key type. {ExMessage}", ex2.Message);
                              throw;
                        }
                  }
            }

            /// <summary>
            /// Builds a 63-character code: "clientId_guid" is hashed with SHA-512 into 64 bytes,
            /// Base64 turns those into 88 characters, Base64UrlEncoder encodes those characters
            /// again into 118, and the first 63 are kept; the GUID makes repeated calls for one
            /// clientId differ.
            /// </summary>
            public string GetAuthorizationCode(string clientId)
            {
                  var key = $"{clientId}_{Guid.NewGuid()}";
                  
                  return Base64UrlEncoder.Encode(
                        Convert.ToBase64String(SHA512.HashData(new ASCIIEncoding().GetBytes(key))))
                        .Substring(0, 63);
            }

            public bool TryRefreshToken(string refreshToken, ApiContext context, out TokenPair tokens, out object outError)
            {
                  // Outputs start null so every failure path returns false with tokens null.
                  tokens = null;
                  outError = null;

                  Payload payload;

                  // Reading JwtDecoder triggers Init outside the try, so a key-loading failure
                  // surfaces as an exception rather than as invalid_grant.
                  var decoder = JwtDecoder;

                  try
                  {
                        // Any decode error, such as a bad signature, an expired token rejected by
                        // the validator or a malformed token, is reported as invalid_grant.
                        payload = decoder.DecodeToObject<Payload>(refreshToken);
                  }
                  catch (Exception)
                  {
                        // Every failure in this method returns the same anonymous object with
                        // error "invalid_grant", so callers cannot tell the causes apart.
                        outError = new
                        {
                              error = "invalid_grant"
                        };
                        return false;
                  }
                  
                  // Rejects access tokens presented as refresh tokens.
                  if (payload.Type != "refresh")
                  {
                        outError = new
                        {
                              error = "invalid_grant"
                        };
                        return false;
                  }

                  // Compared with the current UTC time; a payload without Exp skips this check.
                  if (payload.Exp != null)
                  {
                        if (payload.Exp.Value.UnixTimeStampToDateTime() < DateTime.UtcNow)
                        {
                              outError = new
                              {
                                    error = "invalid_grant"
                              };
                              return false;
                        }
                  }

                  // The user must still be found by id; an unknown id gives invalid_grant.
                  var user = _userService.GetByIds(new List<long>
                  {
                        payload.UserId
                  }, false).FirstOrDefault();

                  if (user == null)
                  {
                        outError = new
                        {
                              error = "invalid_grant"
                        };
                        return false;
                  }

                  // Stored on the user so GetTokens writes it, serialized as JSON, into the new
                  // record's Ip field.
                  user.ApiContext = context;

                  var oldToken = _accessTokenRepository.GetByRefreshToken(refreshToken);

                  // The refresh token must match a stored record that is not Deprecated; since
                  // GetTokens deprecates the record it replaces, a refresh token that was already
                  // used is refused here.
                  if (oldToken == null || oldToken.Status == AccessTokenStatus.Deprecated)
                  {
                        outError = new
                        {
                              error = "invalid_grant"
                        };
                        return false;
                  }

                  // GetTokens both writes the repository changes and returns the new pair.
                  tokens = GetTokens(user, oldToken);

                  return true;
            }

            public AuthClient GetClientData(ICollection<string> returnUris, string applicationKey, string name)
            {
                  // Client id and secret are drawn independently.
                  var cId = GenerateSecureToken(32);
                  
                  var cSecret = GenerateSecureToken(32);

                  var client = new AuthClient
                  {
                        ClientId = cId,
                        ClientSecret = cSecret,
                        ApplicationKey = applicationKey,
                        Name = name,
                        ValidRedirectUrisJson = AuthClientExt.GetValidRedirectUrisJsonUrl(returnUris)
                  };

                  return client;
            }
            
            /// <summary>
            /// Returns a URL-safe string from byteLength random bytes; for 32 bytes Base64 gives 44
            /// characters, which Base64UrlEncoder encodes again into 59.
            /// </summary>
            private static string GenerateSecureToken(int byteLength)
            {
                  using (var rng = RandomNumberGenerator.Create())
                  {
                        var bytes = new byte[byteLength];
                        
                        rng.GetBytes(bytes);
                        
                        return Base64UrlEncoder.Encode(Convert.ToBase64String(bytes));
                  }
            }
            
            /// <summary>
            /// Issues a new pair for a refresh: the access token lives AccessTokenExpiration hours
            /// and carries the contact's ExternalId, the refresh token lives RefreshTokenExpiration
            /// hours; the old record is saved as Deprecated before the new Active record, copying
            /// its ApplicationId and SystemName, is added.
            /// </summary>
            private TokenPair GetTokens(User user, AccessToken oldToken)
            {
                  // The same value goes into the access token's Exp and the record's ExpiredAt, so
                  // both agree.
                  var expire = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);
                  
                  //access token
                  var tokenPayload = new Payload
                  {
                        Name = user.Name,
                        UserId = user.Id,
                        ExternalId = user.Contact.ExternalId,
                        Exp = expire.ToUnixTime(),
                        Type = "access"
                  };

                  //refresh token
                  var refreshTokenPayload = new Payload
                  {
                        Name = user.Name,
                        UserId = user.Id,
                        Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime(),
                        Type = "refresh"
                  };

                  var tokens = new TokenPair();

                  var extraHeaders = new Dictionary<string, object>();
                  
                  // Both tokens are signed by the same encoder with no extra headers.
                  tokens.AccessToken = JwtEncoder.Encode(extraHeaders, tokenPayload, Array.Empty<byte>());

                  tokens.RefreshToken = JwtEncoder.Encode(extraHeaders, refreshTokenPayload, Array.Empty<byte>());
                  
                  // Deprecating the old record is what makes its refresh token fail the check in
                  // TryRefreshToken afterwards.
                  oldToken.Status = AccessTokenStatus.Deprecated;
                  _accessTokenRepository.Update(oldToken);

                  var token = new AccessToken
                  {
                        UserId = user.Id,
                        ExpiredAt = expire,
                        ApplicationId = oldToken.ApplicationId,
                        SystemName = oldToken.SystemName,
                        Token = tokens.AccessToken,
                        RefreshToken = tokens.RefreshToken,
                        Status = AccessTokenStatus.Active,
                        Ip = user.ApiContext != null ? JsonConvert.SerializeObject(user.ApiContext) : null
                  };

                  _accessTokenRepository.Add(token);
                  
                  // The login date is updated on every refresh as well as on CreateToken.
                  _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
                  
                  return tokens;
            }

            /// <summary>
            /// Stored status is checked before the signature: a missing record or Disabled status
            /// fails with "Token is disabled", while other statuses, Deprecated included, pass this
            /// check.
            /// </summary>
            public bool ValidateToken(string token, out Payload payload, out string message)
            {
                  payload = null;

                  message = string.Empty;

                  var oldToken = _accessTokenRepository.Get(token);

                  if (oldToken == null || oldToken.Status == AccessTokenStatus.Disabled)
                  {
                        message = "Token is disabled";

                        return false;
                  }
                  
                  try
                  {
                        payload = JwtDecoder.DecodeToObject<Payload>(token);
                  }
                  catch (SignatureVerificationException)
                  {
                        message = "Not valid signature";

                        return false;
                  }
                  catch (Exception e)
                  {
                        // Any other decode error is logged and returns false with message left
                        // empty.
                        _logger.LogError(e, "Validate OAuth20 token error,{ExMessage}", e.Message);

                        return false;
                  }
                  
                  //validate expire date
                  if (payload.Exp != null)
                  {
                        // A token without Exp skips this check and stays valid.
                        if (payload.Exp.Value.UnixTimeStampToDateTime() < DateTime.UtcNow)
                        {
                              message = "Refresh token expired";

                              return false;
                        }
                  }

                  return true;
            }

            /// <summary>
            /// Issues the first pair for a user and application and returns it as a new Active
            /// record; unlike GetTokens, no earlier record is deprecated.
            /// </summary>
            public AccessToken CreateToken(User user, Application application)
            {
                  // Application is checked first, so it is the one reported when both are null.
                  ArgumentNullException.ThrowIfNull(application, nameof(application));
                  ArgumentNullException.ThrowIfNull(user, nameof(user));
                  
                  var expire = DateTime.UtcNow.AddHours(_settings.AccessTokenExpiration);
                  
                  string email;

                  // ExternalId takes the first usable email: user.Email, else Login when it is a
                  // valid email, else Login joined with the "domain" message setting, e.g. Login
                  // "abc" with domain "d" gives "abc@d".
                  if (!string.IsNullOrWhiteSpace(user.Email))
                  {
                        email = user.Email;
                  }
                  else if (StringHelper.IsValidEmail(user.Login))
                  {
                        email = user.Login;
                  }
                  else
                  {
                        email = user.Login + "@" + _messageSettingsService.GetByKey("domain");
                  }
                  //access token
                  var tokenPayload = new Payload
                  {
                        Name = user.Name,
                        UserId = user.Id,
                        ExternalId = email,
                        Exp = expire.ToUnixTime(),
                        Type = "access"
                  };

                  //refresh token
                  var refreshTokenPayload = new Payload
                  {
                        Name = user.Name,
                        UserId = user.Id,
                        Exp = DateTime.UtcNow.AddHours(_settings.RefreshTokenExpiration).ToUnixTime(),
                        Type = "refresh"
                  };

                  var extraHeaders = new Dictionary<string, object>();

                  var tokens = new TokenPair
                  {
                        AccessToken = JwtEncoder.Encode(extraHeaders, tokenPayload, Array.Empty<byte>()),

                        RefreshToken = JwtEncoder.Encode(extraHeaders, refreshTokenPayload, Array.Empty<byte>())
                  };

                  var token = new AccessToken
                  {
                        UserId = user.Id,
                        ExpiredAt = expire,
                        ApplicationId = application.Id,
                        SystemName = application.Name,
                        Token = tokens.AccessToken,
                        RefreshToken = tokens.RefreshToken,
                        Status = AccessTokenStatus.Active,
                        Ip = user.ApiContext != null ? JsonConvert.SerializeObject(user.ApiContext) : null
                  };

                  // The record holds both encoded tokens, which ValidateToken and TryRefreshToken
                  // later look up.
                  _accessTokenRepository.Add(token);

                  _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);

                  return token;
            }
            
            /// <summary>
            /// Throws a BadRequest ApiException when no user has the id, and attaches the context
            /// so the new record's Ip field is filled.
            /// </summary>
            public AccessToken CreateToken(long userId, Application application, ApiContext context)
            {
                  var user = _userService.GetByIds(new List<long>
                  {
                        userId
                  }, false).FirstOrDefault() ?? throw new ApiException(Common.Consts.ApiStatusCode.BadRequest, "User doesn't exists");

                  user.ApiContext = context;

                  return CreateToken(user, application);
            }

            public int AccessTokenExpiration()
            {
                  // Converts hours to seconds, e.g. 24 hours gives 86400.
                  return _settings.AccessTokenExpiration * 3600;
            }

            public string GetPublicKey()
            {
                  // Base64 of the certificate's raw public key bytes as returned by GetPublicKey
                  // in Init.
                  return PublicKey;
            }

            /// <summary>
            /// Decrypts with the RSA private key held from Init, using OAEP padding with SHA-256,
            /// and reads the plaintext as UTF-8.
            /// </summary>
            public string DeCrypt(byte[] bytes)
            {
                  var bytesPlainText = DeCrypter.Decrypt(
                        bytes,
                        RSAEncryptionPadding.OaepSHA256);

                  return Encoding.UTF8.GetString(bytesPlainText);
            }

            public JsonWebKey GetJwk()
            {
                  // Returns the JWK built in Init from the RSA public parameters, or from the EC
                  // key when one was loaded.
                  return Jwk;
            }
      }
}
