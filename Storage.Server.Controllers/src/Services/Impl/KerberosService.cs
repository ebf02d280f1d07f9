/*
 * Authenticates a request by its Kerberos ticket and turns it into an auth token for a local user
 * and device. A key table read once from a configured file builds a shared validator. Validate
 * authenticates the header with it and reads the user's external id from the resulting claims. It
 * then looks the user up by that id, then by email, and, when a setting allows, exports the user
 * from the single LDAP-enabled customer. Users not Active or Invite are refused, an unknown device
 * uid gets a new device record, and the token comes from the auth token service.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.HostBase.Helpers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings;

namespace Storage.Server.Controllers.Services.Impl
{
    public sealed class KerberosService : IKerberosService
    {
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILogger _logger;
        private readonly string _fileName;
        private readonly IAuthTokenService _authTokenService;
        private readonly object _lock = new object();
        /// <summary>
        /// Default, replaced in the constructor by any parsable keyTabValidation value.
        /// </summary>
        private readonly ValidationActions _validationActions = ValidationActions.All;
        private readonly ILdapExportService _ldapExportService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ICustomerSettingsService _customerSettingsService;
        /// <summary>
        /// Built lazily by Validator and then reused by every call; stays null until the key table
        /// loads.
        /// </summary>
        private KerberosValidator _validator;

        public KerberosService(ILoggerFactory loggerFactory, IUserRepository userRepository,
            IDeviceRepository deviceRepository, IAuthTokenService authTokenService, ILdapExportService ldapExportService,
            IMessageSettingsService messageSettingsService, ICustomerSettingsService customerSettingsService)
        {
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _ldapExportService = ldapExportService;
            _messageSettingsService = messageSettingsService;
            _customerSettingsService = customerSettingsService;
            _logger = loggerFactory.CreateLogger<KerberosService>();

            // The service reads its own configuration from an optional, non-reloaded
            // appsettings.json in the base directory and from environment variables, which
            // override the file because they are added later.
            var config = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();
            _fileName = config.GetSection("keyTabFile")?.Value ?? string.Empty;
            var val = config.GetSection("keyTabValidation")?.Value;
            // Enum.TryParse accepts a member name or number, so an unparsable value leaves the All
            // default in place.
            if (!string.IsNullOrWhiteSpace(val) && Enum.TryParse(typeof(ValidationActions), val, out var action) && action != null)
            {
                _validationActions = (ValidationActions)action;
            }
        }

        private KerberosValidator Validator
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the validator is
                // built, and the inner one keeps two first callers from both loading the key
                // table.
                if (_validator == null)
                {
                    lock (_lock)
                    {
                        if (_validator == null)
                        {
                            var fileName = _fileName;
                            // A path that does not exist as given is retried relative to the
                            // application base directory. For example, "krb.keytab" becomes that
                            // file beside the binaries.
                            if (!File.Exists(_fileName))
                            {
                                fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                            }

                            if (!File.Exists(fileName))
                            {
                                // Thrown before _validator is assigned, so a later call tries to
                                // load the file again.
                                throw new ApiException(ApiStatusCode.NotFound, $"File not exists {_fileName} or {fileName}");
                            }
                            
                            using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                            {
                                // The key table is built inside the using block, so the file is
                                // closed once the validator exists.
                                _validator = new KerberosValidator(new KeyTable(file))
                                {
                                    ValidateAfterDecrypt = _validationActions
                                };
                            }
                        }
                    }
                }

                return _validator;
            }
        }
        

        public AuthTokenEntity Validate(string header, string deviceUid, string ip)
        {
            // This fixed value sets both the type and the model of a device created below.
            var requestOsType = "Api";

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Validate header");
            }

            var authenticator = new KerberosAuthenticator(Validator);
            // Blocks on the asynchronous authentication; because .Result is used, any failure of
            // the authenticator surfaces here wrapped in an AggregateException.
            var result = authenticator.Authenticate(header).Result;
            var claims = result.Claims.ToList();

            var userInfo = claims.GetUserInfo();

            var externalId = userInfo?.Contact?.ExternalId;
            // Without an external id the user cannot be matched, so the claims are listed in the
            // error.
            if (string.IsNullOrEmpty(externalId))
            {
                throw new ApiException(ApiStatusCode.ValidationError,
                    $"Kerberos auth error, user externalId can not be null; {string.Join(",", claims)}");
            }

            var user = _userRepository.GetExternalId(externalId);
            // The email fallback runs only when the claims carry an email, and the first match is
            // taken.
            if (user == null && !string.IsNullOrWhiteSpace(userInfo.Email))
            {
                user = _userRepository.TryFound(userInfo.Email).FirstOrDefault();
            }
            // The setting must be exactly the string "true"; its default "false" turns the export
            // off.
            if (user == null && _messageSettingsService.GetDefault("KerberosAddNotExists", "false") == "true")
            {
                var ldaps = _customerSettingsService.GetAll().Where(x => x.Settings.Ldap != null && x.Settings.Ldap.Enabled).ToList();
                // The export needs a single target customer, so zero and several LDAP-enabled
                // customers are both refused.
                if (ldaps.Count == 0)
                {
                    throw new ApiException(ApiStatusCode.ValidationError,
                    $"Not found customers with enabled ldap");
                }
                if (ldaps.Count > 1)
                {
                    throw new ApiException(ApiStatusCode.ValidationError,
                    $"Many customers with enabled ldap");
                }

                var ldapCustomer = ldaps.First();
                user = _ldapExportService.ExportUser(externalId, ldapCustomer.Settings.Ldap, ldapCustomer.Customer.Id);
                
            }
            
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"User not found {userInfo.Email}");
            }

            // Only Active and Invite users pass; any other status is logged with the external id
            // and refused as Forbidden.
            if (user.Status != UserStatus.Active && user.Status != UserStatus.Invite)
            {
                _logger.LogError("Auth_UserIsBlocked userId:{UserInfoId} Status:{UserInfoStatus}; externalId:{ExternalId}", user.Id, user.Status, externalId);
                throw new ApiException(ApiStatusCode.Forbidden, "Auth_UserIsBlocked");
            }

            var device = _deviceRepository.GetByUid(deviceUid);
            // An unknown device uid is registered on the spot with status Requested and a random
            // GUID as its password hash, and the entity returned by Save is the one used for the
            // token.
            if (device == null)
            {
                device = new Device
                {
                    Type = requestOsType.GetAppType(),
                    UserId = user.Id,
                    DeviceUid = deviceUid,
                    Status = DeviceStatus.Requested,
                    PasswordHash = Guid.NewGuid().ToString(),
                    CreatedAt = DateTime.UtcNow,

                    Description = "Unknown",
                    DeviceModel = requestOsType,
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                device = _deviceRepository.Save(device);
            }

            return _authTokenService.GetAuthTokenEntity(user, device, ip, "");
        }
    }
}
