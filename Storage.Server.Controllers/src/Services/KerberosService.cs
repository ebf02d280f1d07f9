/*
 * Authenticates a Kerberos header against a keytab and turns the result into an auth token entity
 * for a matched user and device. Validate checks the ticket through a lazily built validator and
 * maps its claims to a partial User in GetUserInfo. It then looks for the stored user by the
 * external id taken from the sid claim, then by email, and optionally by LDAP export when a
 * message setting allows it. It then reuses or creates a device record for the given device uid
 * and asks the token service for the entity. The keytab path and validation actions are read once
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings;

namespace Storage.Server.Controllers.Services
{
    public sealed class KerberosService : IKerberosService
    {
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAuthTokenService _authTokenService;
        /// <summary>
        /// Keytab path as configured, relative or absolute; the Validator property resolves it
        /// against the base directory when needed.
        /// </summary>
        private readonly string _fileName;
        private readonly ILogger _logger;
        private readonly ILdapExportService _ldapExportService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ICustomerSettingsService _customerSettingsService;
        /// <summary>
        /// Flags passed to the validator as ValidateAfterDecrypt; fixed for the lifetime of the
        /// service.
        /// </summary>
        private readonly ValidationActions _validationActions;
        /// <summary>
        /// Guards the one-time construction of _validator in the Validator property.
        /// </summary>
        private readonly object _lock = new object();
        private KerberosValidator _validator = null;

        public KerberosService(
            ILoggerFactory loggerFactory,
            IUserRepository userRepository,
            IDeviceRepository deviceRepository,
            IAuthTokenService authTokenService, 
            ILdapExportService ldapExportService,
            IMessageSettingsService messageSettingsService,
            ICustomerSettingsService customerSettingsService)
        {
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _ldapExportService = ldapExportService;
            _messageSettingsService = messageSettingsService;
            _customerSettingsService = customerSettingsService;
            _logger = loggerFactory.CreateLogger<KerberosService>();
            // Builds a separate configuration from appsettings.json in the base directory
            // (optional, not reloaded) plus environment variables. Because environment variables
            // are added last, they override the JSON values for the same key.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();

            _fileName = configuration.GetSection("keyTabFile")?.Value ?? string.Empty;
            var validationAction = configuration.GetSection("keyTabValidation")?.Value;

            // If keyTabValidation is absent or does not parse as a ValidationActions name, all
            // validation actions are applied.
            if (validationAction != null && Enum.TryParse(typeof(ValidationActions), validationAction, out var validationObject))
            {
                // Enum.TryParse also accepts a numeric string or a comma-separated list of names,
                // which are combined as flags.
                _validationActions = (ValidationActions) validationObject;
            }
            else
            {
                _validationActions = ValidationActions.All;
            }
        }

        /// <summary>
        /// Builds the validator on first use with double-checked locking, so the keytab file is
        /// opened only once across concurrent requests. If the file is missing, the exception
        /// leaves _validator null and the next access tries again.
        /// </summary>
        private KerberosValidator Validator
        {
            get
            {
                if (_validator == null)
                {
                    lock (_lock)
                    {
                        if (_validator == null)
                        {
                            var fileName = _fileName;

                            // A path that does not exist as given, relative to the working
                            // directory or absolute, is retried under the base directory. For
                            // example, "service.keytab" becomes BaseDirectory/service.keytab.
                            // Path.Combine returns an absolute second argument unchanged.
                            if (!System.IO.File.Exists(_fileName))
                            {
                                fileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                            }

                            if (!System.IO.File.Exists(fileName))
                            {
                                // The message shows both the configured path and the resolved path
                                // that were tried.
                                throw new ApiException(ApiStatusCode.NoData, $"File not exists {_fileName} or {fileName}");
                            }
                            
                            // The stream is opened read-only and closed as soon as the KeyTable
                            // has been constructed.
                            using (var keyTabStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                var keyTab = new KeyTable(keyTabStream);
                                _validator = new KerberosValidator(keyTab)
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
        
        /// <summary>
        /// Resolves the user in a fixed order: external id, then email, then LDAP export. The
        /// device is resolved only after a user is found, so an unknown user never creates a
        /// device. Every failure is reported as an ApiException.
        /// </summary>
        public AuthTokenEntity Validate(string header, string deviceUid, string ip)
        {
            var type = "Api";
            _logger.LogInformation("Validate header");
            // A new authenticator is made per call, while the validator it wraps is shared.
            var authenticator = new KerberosAuthenticator(Validator);
            // Authenticate is asynchronous, so Result blocks until the ticket has been validated.
            // A validation failure surfaces as an exception at this point.
            var principal = authenticator.Authenticate(header);
            var claims = principal.Result.Claims.ToList();
            var userInfo = GetUserInfo(claims);
            // GetUserInfo fills ExternalId only from the sid claim, so a ticket without that claim
            // ends here.
            var externalId = userInfo?.Contact?.ExternalId;

            if (string.IsNullOrEmpty(externalId))
            {
                // The message lists every claim as "type: value" so the missing sid can be
                // diagnosed.
                throw new ApiException(ApiStatusCode.Undefined, $"Kerberos auth error, user externalId can not be null; {string.Join(",", claims)}");
            }

            var user = _userRepository.GetExternalId(externalId);

            // Email fallback: the first user returned by TryFound for the claim's email is taken.
            if (user == null && !string.IsNullOrWhiteSpace(userInfo.Email))
            {
                user = _userRepository.TryFound(userInfo.Email).FirstOrDefault();
            }

            // Если все овечки -> не нашли!
            if (user == null && _messageSettingsService.GetDefault("KerberosAddNotExists", "false") == "true")
            {
                // Runs only when the KerberosAddNotExists setting is exactly the string "true"
                // (the default is "false"). The user is then exported from the single customer
                // whose LDAP settings are enabled.
                var enabledEkb = _customerSettingsService.GetAll().Where(x => x.Settings.Ldap != null && x.Settings.Ldap.Enabled).ToList();
                // Zero or several LDAP-enabled customers both fail, because the export target must
                // be unambiguous.
                if (enabledEkb.Count == 0)
                    throw new ApiException(ApiStatusCode.Undefined, "Not found customers with enabled ldap");
                if(enabledEkb.Count > 1)
                    throw new ApiException(ApiStatusCode.Undefined, "Many customers with enabled ldap");

                var ekb = enabledEkb.First();
                // The export uses the sid-based external id and that customer's id; its result may
                // still be null, which leads to the final throw.
                user = _ldapExportService.ExportUser(externalId, ekb.Settings.Ldap, ekb.Customer.Id);
            }

            if (user != null)
            {
                // A device that already exists with this uid is used as found; otherwise a new
                // record is created for the resolved user.
                var device = _deviceRepository.GetByUid(deviceUid);

                if (device == null)
                {
                    // The new device starts in Created status with a random GUID as PasswordHash
                    // and fixed placeholder values for the version and description fields.
                    device = new Device()
                    {
                        Type = type.GetAppType(),
                        UserId = user.Id,
                        DeviceUid = deviceUid,
                        Status = DeviceStatus.Created, 
                        PasswordHash = Guid.NewGuid().ToString(),
                        CreatedAt = DateTime.UtcNow,
                        Description = "Unknown",
                        DeviceModel = type.ToString(),
                        ClientVersion = "1.1",
                        OsVersion = "empty"
                    };
        
                    // Save's return value replaces the local device, so the token is built from
                    // the stored record.
                    device = _deviceRepository.Save(device);
                }

                return _authTokenService.GetAuthTokenEntity(user, device, ip);
            }

            // Reached when no lookup produced a user; Email may be null here, in which case the
            // message shows no address.
            throw new ApiException(ApiStatusCode.NoData, $"User not found {userInfo.Email}");
        }

        /// <summary>
        /// Извлечение данных о пользователе для поиска или создания по кербтокену
        /// </summary>
        /// <param name="claims"></param>
        /// <returns></returns>
        private User GetUserInfo(IEnumerable<Claim> claims)
        {
            // Contact is created up front, so the claim handlers below can write to it without
            // null checks.
            var userResult = new User
            {
                Contact = new Contact()
            };

            // Claims are applied in order, so a later claim of the same kind overwrites an earlier
            // one.
            foreach (var claim in claims)
            {
                var value = claim.Value;

                // Empty values are skipped, so they never clear a field that was already set.
                if (string.IsNullOrEmpty(value))
                    continue;

                // Claim types are matched exactly and case-sensitively; for example,
                // "sAMAccountName" would not match "samaccountname".
                switch (claim.Type)
                {
                    //фамилия
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sn":
                    case "sn":
                    case "urn:oid:2.5.4.4":
                        userResult.Contact.Surname = value;
                        break;
                    //имя
                    case "givenName":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname":
                    case "urn:oid:2.5.4.42":
                        userResult.Contact.FirstName = value;
                        break;
                    //Добавим имя
                    case "name":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name":
                        userResult.Name = value;
                        break;
                    //login@email - Получаем из мыла
                    case "mail":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier":
                    case "urn:oid:1.2.840.113549.1.9.1":
                        // The email is stored both on the contact and on the user; Validate uses
                        // User.Email for its fallback lookup.
                        userResult.Contact.Email = value;
                        userResult.Email = value;
                        break;
                    //номер телефона
                    case "mobile":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobile":
                        userResult.Contact.PhoneNumber = value;
                        break;
                    //город именно в таком поле
                    case "l":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/l":
                        userResult.Contact.Address = value;
                        break;
                    //user login
                    case "samaccountname":
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/samaccountname":
                        userResult.Contact.Login = value;
                        userResult.Login = value;
                        break;
                    //sid
                    case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid":
                        // This is the only source of ExternalId, which is the primary lookup key
                        // in Validate.
                        userResult.Contact.ExternalId = value;
                        break;
                }
            }

            return userResult;
        }
    }
}
