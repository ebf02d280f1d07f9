/*
 * Implements customer administration for the API layer: listing, reading, creating, updating and
 * deleting customers, reading and writing per-customer settings, and starting and listing LDAP
 * synchronisation runs. Public entry points gate their work on the customer scope access service,
 * either by checking access to one customer id or, for the list, by filtering to the accessible
 * ids. Reading builds a CustomerInfoModel from the stored settings, falling back to the default
 * pack where a section is missing. SetSettings loads the stored settings once, lets one
 * type-specific handler change them, and saves them in a single call at the end. Some handlers
 * also write audit records, publish bus messages or update the customer record directly, outside
 * that save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Utilities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.Customer;
using Storage.Server.Controllers.Models.V2.Customers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;
using IUserService = Storage.Server.Services.Users.IUserService;
using ContractSettings = Storage.Server.Contracts.ServerSettings;
using CustomerSettingEntities = Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Holds no per-request state: every field is a dependency set once in the constructor, so
    /// every method works only from its arguments and those services. Private helpers fall into two
    /// groups: those that fill model.Settings when reading, and those that change a
    /// CustomerSettingDataModel during SetSettings.
    /// </summary>
    public sealed class LocalCustomerService : ILocalCustomerService
    {
        private readonly ICustomerRepository _customerRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly ICustomersService _customerService;
        private readonly IRegistrationService _registrationService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IUserService _userService;
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Created from the injected factory with LocalCustomerService as its category, rather than
        /// injected directly.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Declared as IBusManager but filled from the ISingleRmqBus constructor argument;
        /// CreateEmails and StartLdapSync publish through it.
        /// </summary>
        private readonly IBusManager _bus;
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;
        private readonly ICalendarService _calendarService;
        private readonly IUserActionService _userActionService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly IStorageConfigurationRepository _storageConfigurationRepository;
        private readonly IUserEmailService _userEmailService;
        /// <summary>
        /// Access is decided here for every public method that takes a customer id, and GetList
        /// uses it to get the set of visible customer ids.
        /// </summary>
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IDirectoriesRetentionPeriodSettingsService _directoriesRetentionPeriodSettingsService;
        private readonly IEnititiesEventsSubscriptionService _entitiesEventsSubscriptionService;
        /// <summary>
        /// Stores the user task records that StartLdapSync creates, FailLdapSyncTask updates and
        /// GetLdapSyncHistory reads back.
        /// </summary>
        private readonly ITaskRepository _taskRepository;

        /// <summary>
        /// Only assigns the dependencies; none of them is checked for null here, so a missing
        /// registration shows up later, at first use.
        /// </summary>
        public LocalCustomerService(
            ICustomerRepository customerRepository,
            IRoleRepository roleRepository,
            ICustomersService customerService,
            IRegistrationService registrationService,
            ICustomerSettingsService customerSettingsService,
            IUserService userService,
            ILdapProviderAuthService ldapProviderAuthService,
            IEmailService emailService,
            ILoggerFactory loggerFactory,
            ISingleRmqBus bus,
            IEmailNotifyService emailNotifyService,
            IMessageSettingsService messageSettingsService,
            IUserQuotaService userQuotaService,
            ILdapSyncScheduleRepository ldapSyncScheduleRepository,
            ICalendarService calendarService,
            IUserActionService userActionService,
            IEmailServerIntegrationService emailServerIntegrationService,
            IStorageConfigurationRepository storageConfigurationRepository,
            IUserEmailService userEmailService,
            ICustomerScopeAccessService customerScopeAccessService,
            IDirectoriesRetentionPeriodSettingsService directoriesRetentionPeriodSettingsService,
            IEnititiesEventsSubscriptionService entitiesEventsSubscriptionService,
            ITaskRepository taskRepository)
        {
            _customerRepository = customerRepository;
            _roleRepository = roleRepository;
            _customerService = customerService;
            _registrationService = registrationService;
            _customerSettingsService = customerSettingsService;
            _userService = userService;
            _ldapProviderAuthService = ldapProviderAuthService;
            _emailService = emailService;
            _logger = loggerFactory.CreateLogger<LocalCustomerService>();
            _bus = bus;
            _emailNotifyService = emailNotifyService;
            _messageSettingsService = messageSettingsService;
            _userQuotaService = userQuotaService;
            _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
            _calendarService = calendarService;
            _userActionService = userActionService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _storageConfigurationRepository = storageConfigurationRepository;
            _userEmailService = userEmailService;
            _customerScopeAccessService = customerScopeAccessService;
            _directoriesRetentionPeriodSettingsService = directoriesRetentionPeriodSettingsService;
            _entitiesEventsSubscriptionService = entitiesEventsSubscriptionService;
            _taskRepository = taskRepository;
        }

        /// <summary>
        /// Copies the stored external link rules into the model and replaces each rule's role
        /// references with id and name pairs read from the role repository. With no stored rules
        /// section, the model gets a fresh section whose IsDisabled flag depends only on whether a
        /// default message exists for MessageKeys.LockExternalLink.
        /// </summary>
        private void ExternalLinkSettings(
            CustomerSettingDataModel settings,
            CustomerInfoModel model)
        {
            // Covers both a missing settings object and a settings object with no external links
            // section.
            if (settings?.ExternalLinksSettings == null)
            {
                model.Settings.ExternalLinksSettings = new ExternalLinksSettings()
                {
                    IsDisabled =
                        _messageSettingsService.GetDefault(MessageKeys.LockExternalLink) != null
                };

                return;
            }

            var externalLinksSettings = settings.ExternalLinksSettings;
            // The stored section object itself is assigned, so the role rewriting below also
            // changes the instance held in settings.
            model.Settings.ExternalLinksSettings = externalLinksSettings;
            // Collects role ids from every rule, duplicates included; a null Rules list gives a
            // null ids list through the null-conditional operator.
            var ids = externalLinksSettings.Rules?.SelectMany(x => x.Roles).Select(x => x.Id).ToList();

            // Returns early when FastAny reports no role ids, or when the rule list exists but is
            // empty; the rules then keep the role values they were stored with.
            if (!ids.FastAny() || externalLinksSettings.Rules?.FastAny() == false)
            {
                return;
            }

            // Roles are loaded in one repository call and keyed by id, so every rule below looks
            // its roles up in the dictionary instead of querying again.
            var data = _roleRepository.Get(ids).ToDictionary(x => x.Id);

            foreach (var rule in externalLinksSettings.Rules)
            {
                var list = new List<CatalogValue>(rule.Roles.Count);

                foreach (var catalogValue in rule.Roles)
                {
                    // A role id the repository did not return is dropped from the rule. For
                    // example, a rule stored with roles 4 and 9, where only 4 is found, ends up
                    // holding just role 4 with its current name.
                    if (data.TryGetValue(catalogValue.Id, out var role))
                    {
                        list.Add(new CatalogValue
                        {
                            Id = role.Id,
                            Name = role.Name
                        });
                    }
                }

                // Replaces the rule's role list, so the names shown come from the role repository
                // and not from what was stored.
                rule.Roles = list;
            }
        }

        /// <summary>
        /// Fills the session duration, the user session settings and the password-attempt counter.
        /// Each value falls back to the default pack when the stored one is missing or zero.
        /// </summary>
        private static void PassEnterSettings(
            CustomerInfoModel model,
            CustomerSettingDataModel settings,
            CustomerSettingDataModel defaultSettings)
        {
            // A SessionDuration equal to its type's default (zero for a number) counts as not set.
            // For example, a stored 0 with a default pack value of 60 shows 60; a stored 15 shows
            // 15.
            model.Settings.SessionDuration = settings.SessionDuration != default
                ? settings.SessionDuration
                : defaultSettings.SessionDuration;

            // Cloned so the response model does not share the session settings object with the
            // loaded settings; stays null when nothing is stored.
            model.Settings.Sessions = settings.Sessions?.Clone();

            // Falls back to the default pack's counter only when the stored one is null; a stored
            // counter with Enabled set to false is shown as it is.
            var passEnterCount = settings.PassEnterCount ?? defaultSettings.PassEnterCount;
            model.Settings.PassEnterCount = new ContractSettings.PassEnterCountModel
            {
                Enabled = passEnterCount.Enabled,
                Count = passEnterCount.Count
            };
        }

        /// <summary>
        /// Builds the password policy section from the stored policy, or from the default pack when
        /// there are no settings or no stored policy.
        /// </summary>
        private void PasswordSettings(
            CustomerSettingDataModel settings,
            CustomerInfoModel model)
        {
            var passwordSettings = settings?.PasswordSecurity ??
                                   _customerSettingsService.GetDefaultPackSettings().PasswordSecurity;

            // The two nullable flags, UseLowLetter and UseAllowedSpecialCharacters, become false
            // when unset, so the model always carries plain boolean values for them.
            model.Settings.PasswordSecurity = new PasswordSecurityModel
            {
                MinLength = passwordSettings.MinLength,
                UseCapitalLetters = passwordSettings.UseCapitalLetters,
                UseDigital = passwordSettings.UseDigital,
                UseSpecialCharacters = passwordSettings.UseSpecialCharacters,
                UseLowLetter = passwordSettings.UseLowLetter ?? false,
                UseAllowedSpecialCharacters = passwordSettings.UseAllowedSpecialCharacters ?? false
            };
        }

        /// <summary>
        /// Resolves the stored notification email id into the user and email shown in the model.
        /// When there is no SMTP section, or its EmailId is null or 0, model.Settings.Smtp is not
        /// set at all.
        /// </summary>
        private void NotificationSettings(
            CustomerSettingDataModel settings,
            Customer customer,
            CustomerInfoModel model)
        {
            if (settings?.Smtp != null)
            {
                // GetValueOrDefault turns a null EmailId into 0, so both null and 0 skip the
                // lookup, and .Value below is read only when an id exists.
                if (settings.Smtp.EmailId.GetValueOrDefault() != 0)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(
                            "Notification email {SmtpEmailId} for customer {CustomerId}",
                            settings.Smtp.EmailId,
                            customer.Id);
                    }

                    var email = _userEmailService.GetEmail(settings.Smtp.EmailId.Value);
                    User user = null;
                    // The owning user is looked up only when the email record exists; otherwise
                    // user stays null and the section stays empty.
                    if (email != null)
                    {
                        user = _userService.GetByIds(new List<long> { email.UserId }).FirstOrDefault();
                    }

                    // An empty SMTP section is created even when the email or its user cannot be
                    // found, so callers see a section with null User and Email in that case.
                    model.Settings.Smtp = new ContractSettings.EmailSettingsModel();
                    // Both catalog values are filled only together. A non-null user here means
                    // email was found too, since user is loaded from email.UserId.
                    if (user != null)
                    {
                        model.Settings.Smtp.User = new CatalogValue
                        {
                            Id = user.Id,
                            Name = user.Name
                        };

                        model.Settings.Smtp.Email = new CatalogValue
                        {
                            Id = email.Id,
                            Name = email.Email
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Builds the admin and user IP whitelist sections, each taken from the stored settings or,
        /// when null, from the default pack. Settings and defaultSettings must both be non-null.
        /// </summary>
        private static void IpSettings(
            CustomerSettingDataModel settings,
            CustomerSettingDataModel defaultSettings,
            CustomerInfoModel model)
        {
            var adminIpSettings = settings.AdminIp ?? defaultSettings.AdminIp;
            // Both IpAdresses and IpAddresses are set from the same stored list, so a client
            // reading either property gets the same addresses.
            model.Settings.AdminIp = new ContractSettings.IpSettingsModel
            {
                Enabled = adminIpSettings.Enabled,
                IpAdresses = adminIpSettings.IpAddresses,
                IpAddresses = adminIpSettings.IpAddresses
            };

            var userIpSettings = settings.UserIp ?? defaultSettings.UserIp;
            model.Settings.UserIp = new ContractSettings.IpSettingsModel()
            {
                Enabled = userIpSettings.Enabled,
                IpAdresses = userIpSettings.IpAddresses,
                IpAddresses = userIpSettings.IpAddresses
            };
        }

        /// <summary>
        /// Validates and applies a new session duration to currentSettings and returns the audit
        /// record for the caller to save. SetSettings saves that record only after the settings
        /// themselves are saved.
        /// </summary>
        private UserActionData SaveSessionDurationSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User user,
            ApiContext apiContext)
        {
            // Zero and negative values are rejected with code 51012; for example 0 fails and 1 is
            // accepted.
            if (settings.Settings.SessionDuration <= 0)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "SessionDuration must be more than 0 minutes");
            }

            // The previous value is read before the overwrite so the audit record can show the old
            // and new values, for example 30 and 45.
            var old = currentSettings.SessionDuration;
            currentSettings.SessionDuration = settings.Settings.SessionDuration;

            // EntityId is the customer whose settings changed, while CustomerId is the acting
            // user's own customer; the two can differ when an administrator edits another
            // customer.
            var userActionSessionDurationChanged =
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    Type = UserActionType.ChangeTokenDuration,
                    UserId = user.Id,
                    EntityId = settings.CustomerId,
                    EntityType = EntityTypes.Customer,
                    CustomerId = user.CustomerId,
                    Json = JsonConvert.SerializeObject(new UserActionJsonBase
                    {
                        Context = apiContext,
                        CustomerId = settings.CustomerId,
                        OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            {
                                UserActionJsonValueKeys.SessionDuration,
                                new List<string>
                                {
                                    old.ToString()
                                }
                            }
                        },
                        NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            {
                                UserActionJsonValueKeys.SessionDuration,
                                new List<string>
                                {
                                    settings.Settings.SessionDuration.ToString()
                                }
                            }
                        }
                    })
                };

            return userActionSessionDurationChanged;
        }

        /// <summary>
        /// Replaces the user session settings with a copy of the submitted ones and returns an
        /// audit record holding old and new values as strings. As with the session duration,
        /// SetSettings saves the record after the settings.
        /// </summary>
        private UserActionData SaveUserSessionSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User user,
            ApiContext apiContext)
        {
            // Rejects a request without a settings body with code 51012. A null Sessions value
            // inside the body is allowed and clears the stored session settings.
            if (settings.Settings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "Не переданы настройки");
            }

            var newSettings = settings.Settings.Sessions;
            // The old settings are cloned before the replacement, and the new ones are cloned on
            // assignment, so the stored object shares no instance with either the request or the
            // audit snapshot.
            var oldSettings = currentSettings.Sessions?.Clone();
            currentSettings.Sessions = newSettings?.Clone();

            // Missing session settings are written with fixed text in the audit: enabled becomes
            // "False", the absolute timeout becomes "0", and the concurrency limit becomes an
            // empty string.
            var userActionSessionSettingsChanged =
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    Type = UserActionType.ChangeUserSessionSettings,
                    UserId = user.Id,
                    EntityId = settings.CustomerId,
                    EntityType = EntityTypes.Customer,
                    CustomerId = user.CustomerId,
                    Description = "Изменены настройки пользовательских сессий",
                    Json = JsonConvert.SerializeObject(new UserActionJsonBase
                    {
                        Context = apiContext,
                        CustomerId = settings.CustomerId,
                        OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            {
                                UserActionJsonValueKeys.UserSessionEnabled, ([oldSettings != null
                                    ? oldSettings.IsEnabled.ToString()
                                    : false.ToString()])
                            },
                            {
                                UserActionJsonValueKeys.UserSessionAbsoluteTimeout,
                                [oldSettings?.AbsoluteTimeout.ToString() ?? 0.ToString()]
                            },
                            {
                                UserActionJsonValueKeys.UserSessionMaxConcurrent,
                                [oldSettings?.MaxConcurrent.ToString() ?? string.Empty]
                            }
                        },
                        NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            {
                                UserActionJsonValueKeys.UserSessionEnabled, ([currentSettings.Sessions != null
                                    ? currentSettings.Sessions.IsEnabled.ToString()
                                    : false.ToString()])
                            },
                            {
                                UserActionJsonValueKeys.UserSessionAbsoluteTimeout,
                                ([currentSettings.Sessions?.AbsoluteTimeout.ToString() ?? 0.ToString()])
                            },
                            {
                                UserActionJsonValueKeys.UserSessionMaxConcurrent,
                                ([currentSettings.Sessions?.MaxConcurrent.ToString() ?? string.Empty])
                            }
                        }
                    })
                };
            return userActionSessionSettingsChanged;
        }

        /// <summary>
        /// Replaces the LDAP section of currentSettings, switches the customer's authentication
        /// type, resets the LDAP sync schedule, pushes the LDAP settings to matching email server
        /// integrations, and saves an audit record. Everything except the settings change happens
        /// right away, before SetSettings saves the settings.
        /// </summary>
        private void SaveLdapSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User user,
            ApiContext apiContext)
        {
            // With no stored LDAP section, a fresh model stands in as the old value, so the audit
            // below records that model's defaults instead of failing.
            var oldSettings = currentSettings.Ldap ?? new CustomerSettingEntities.LdapSettingsModel();
            var newSettings = settings.Settings.Ldap;

            // An empty password in the request keeps the stored password. The value is written
            // back into the request object, so the audit and the email server push also see the
            // kept password.
            if (string.IsNullOrEmpty(newSettings.Password))
            {
                newSettings.Password = oldSettings.Password;
            }

            // A new object is built field by field, so the stored section does not share an
            // instance with the request. Mapping and GroupMapping are set below, according to
            // whether LDAP is enabled.
            currentSettings.Ldap = new CustomerSettingEntities.LdapSettingsModel
            {
                Enabled = newSettings.Enabled,
                Login = newSettings.Login,
                Password = newSettings.Password,
                Server = newSettings.Server,
                Port = newSettings.Port,
                Domain = newSettings.Domain,
                DN = newSettings.DN,
                UseSsl = newSettings.UseSsl,
                UserFilter = newSettings.UserFilter,
                AccountFilter = newSettings.AccountFilter,
                GroupDn = newSettings.GroupDn,
                GroupEnabled = newSettings.GroupEnabled,
                GroupFilter = newSettings.GroupFilter,
                ReferralFollowing = newSettings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService),
            };

            // Both branches update the authentication type and call SetLastDate with a schedule
            // that holds only the customer id. They differ in which field mapping is stored and
            // which authentication type is set.
            if (newSettings.Enabled)
            {
                // The submitted mapping is copied field by field into the stored model type. This
                // branch reads newSettings.Mapping directly, so enabling LDAP expects a mapping in
                // the request.
                var mapping = new LdapFieldsMappingModel
                {
                    BirthDate = newSettings.Mapping.BirthDate,
                    Email = newSettings.Mapping.Email,
                    FirstName = newSettings.Mapping.FirstName,
                    Login = newSettings.Mapping.Login,
                    Phone = newSettings.Mapping.Phone,
                    PrincipalName = newSettings.Mapping.PrincipalName,
                    SecondName = newSettings.Mapping.SecondName,
                    City = newSettings.Mapping.City,
                    Organization = newSettings.Mapping.Organization,
                    Position = newSettings.Mapping.Position,
                    IsDeleted = newSettings.Mapping.IsDeleted,
                    MiddleName = newSettings.Mapping.MiddleName,
                    TeamNumber = newSettings.Mapping.TeamNumber,
                    LinkEmail = newSettings.Mapping.LinkEmail,
                };

                // A missing group mapping becomes an empty one, so the stored GroupMapping always
                // exists when LDAP is enabled, with null attribute names in that case.
                var groupMapping = newSettings.GroupMapping ?? new LdapGroupFieldsMapping();
                currentSettings.Ldap.GroupMapping = new LdapFieldsMappingGroupModel
                {
                    Uid = groupMapping.Uid,
                    Name = groupMapping.Name,
                    Description = groupMapping.Description,
                    Member = groupMapping.Member
                };

                currentSettings.Ldap.Mapping = mapping;
                // The customer record is switched to LDAP authentication at once, through the
                // repository, not through the settings save at the end of SetSettings.
                _customerRepository.UpdateAuthType(settings.CustomerId, Contracts.Models.CustomerAuthType.Ldap);
                _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule { CustomerId = settings.CustomerId });
            }
            else
            {
                // When LDAP is disabled, the stored mapping is reset to the service's default
                // field mapping, and the authentication type goes back to Default.
                currentSettings.Ldap.Mapping = _customerSettingsService.GetDefaultLdapMapFields();
                _customerRepository.UpdateAuthType(settings.CustomerId, Contracts.Models.CustomerAuthType.Default);
                _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule { CustomerId = settings.CustomerId });
            }

            // Only email servers whose Json is not blank are read. Each Json is parsed as
            // integration settings, and only servers of the integration type tested below receive
            // the LDAP settings.
            foreach (var emailServer in _emailService.GetServers(settings.CustomerId).Where(x => !string.IsNullOrWhiteSpace(x.Json)))
            {
                var integrationSettings = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
                if (integrationSettings.Type == EmailServerIntegrationType.OnlyOffice)
                {
                    try
                    {
                        // The request's LDAP model is sent, with its password already filled in
                        // from the stored one if it was left empty.
                        _emailServerIntegrationService.SaveLdapSettings(settings.Settings.Ldap, new UserEmail { EmailServer = emailServer });
                    }
                    catch (Exception e)
                    {
                        // An error from one email server is logged and does not stop the loop or
                        // the LDAP settings change; the remaining servers are still tried.
                        _logger.LogError(e, "Save mail server ldap setting. ServerId: {ServerId} {EMessage}", emailServer.Id, e.Message);
                    }
                }
            }

            // One audit record lists each LDAP field before and after. Null mapping and filter
            // values are written as empty strings, while Login, Server and DN are written as they
            // are.
            _userActionService.Save(new List<UserActionData>
            {
                new()
                {
                    Date = DateTime.UtcNow,
                    Type = UserActionType.ChangeLdapSettings,
                    UserId = user.Id,
                    EntityId = user.Id,
                    EntityType = EntityTypes.Customer,
                    CustomerId = user.CustomerId,
                    Json = JsonConvert.SerializeObject(new UserActionJsonBase
                    {
                        Context = apiContext,
                        CustomerId = settings.CustomerId,
                        OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            { UserActionJsonValueKeys.IsLdapEnabled, ([oldSettings.Enabled.ToString()]) },
                            { UserActionJsonValueKeys.Login, ([oldSettings.Login]) },
                            { UserActionJsonValueKeys.Server, ([oldSettings.Server]) },
                            { UserActionJsonValueKeys.Port, ([oldSettings.Port.ToString()]) },
                            { UserActionJsonValueKeys.DN, ([oldSettings.DN]) },
                            { UserActionJsonValueKeys.UseSsl, ([oldSettings.UseSsl.ToString()]) },
                            { UserActionJsonValueKeys.UserFilter, ([oldSettings.UserFilter]) },
                            { UserActionJsonValueKeys.AccountFilter, ([oldSettings.AccountFilter ?? string.Empty]) },
                            { UserActionJsonValueKeys.GroupDn, ([oldSettings.GroupDn ?? string.Empty]) },
                            { UserActionJsonValueKeys.GroupEnabled, ([oldSettings.GroupEnabled.ToString()]) },
                            { UserActionJsonValueKeys.GroupFilter, ([oldSettings.GroupFilter ?? string.Empty]) },
                            { UserActionJsonValueKeys.ReferralFollowing, ([oldSettings.ReferralFollowing.ToString()]) },
                            { UserActionJsonValueKeys.LdapMappingBirthDate, ([oldSettings.Mapping?.BirthDate ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingEmail, ([oldSettings.Mapping?.Email ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingFirstName, ([oldSettings.Mapping?.FirstName ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingLogin, ([oldSettings.Mapping?.Login ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingPhone, ([oldSettings.Mapping?.Phone ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingPrincipalName, ([oldSettings.Mapping?.PrincipalName ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingSecondName, ([oldSettings.Mapping?.SecondName ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingCity, ([oldSettings.Mapping?.City ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingOrganization,
                                ([oldSettings.Mapping?.Organization ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingPosition,
                                ([oldSettings.Mapping?.Position ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingIsDeleted,
                                ([oldSettings.Mapping?.IsDeleted ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingMiddleName,
                                ([oldSettings.Mapping?.MiddleName ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingTeamNumber,
                                ([oldSettings.Mapping?.TeamNumber ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapMappingLinkEmail,
                                ([oldSettings.Mapping?.LinkEmail ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapGroupMappingUid, ([oldSettings.GroupMapping?.Uid ?? string.Empty]) },
                            { UserActionJsonValueKeys.LdapGroupMappingName, ([oldSettings.GroupMapping?.Name ?? string.Empty]) },
                            {
                                UserActionJsonValueKeys.LdapGroupMappingDescription,
                                ([oldSettings.GroupMapping?.Description ?? string.Empty])
                            },
                            { UserActionJsonValueKeys.LdapGroupMappingMember, ([oldSettings.GroupMapping?.Member ?? string.Empty]) }
                        },
                        NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            { UserActionJsonValueKeys.IsLdapEnabled, ([newSettings.Enabled.ToString()]) },
                            { UserActionJsonValueKeys.Login, ([newSettings.Login]) },
                            { UserActionJsonValueKeys.Server, ([newSettings.Server]) },
                            { UserActionJsonValueKeys.Port, ([newSettings.Port.ToString()]) },
                            { UserActionJsonValueKeys.DN, ([newSettings.DN]) },
                            { UserActionJsonValueKeys.UseSsl, ([newSettings.UseSsl.ToString()]) },
                            { UserActionJsonValueKeys.UserFilter, ([newSettings.UserFilter ?? string.Empty]) },
                            {
                                UserActionJsonValueKeys.AccountFilter,
                                ([newSettings.AccountFilter ?? string.Empty])
                            },
                            { UserActionJsonValueKeys.GroupDn, ([newSettings.GroupDn ?? string.Empty]) },
                            {
                                UserActionJsonValueKeys.GroupEnabled,
                                ([newSettings.GroupEnabled.ToString()])
                            },
                            { UserActionJsonValueKeys.GroupFilter, ([newSettings.GroupFilter ?? string.Empty]) },
                            {
                                UserActionJsonValueKeys.ReferralFollowing,
                                ([newSettings.ReferralFollowing.ToString()])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingBirthDate,
                                ([newSettings.Mapping?.BirthDate ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingEmail,
                                ([newSettings.Mapping?.Email ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingFirstName,
                                ([newSettings.Mapping?.FirstName ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingLogin,
                                ([newSettings.Mapping?.Login ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingPhone,
                                ([newSettings.Mapping?.Phone ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingPrincipalName,
                                ([newSettings.Mapping?.PrincipalName ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingSecondName,
                                ([newSettings.Mapping?.SecondName ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingCity,
                                ([newSettings.Mapping?.City ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingOrganization,
                                ([newSettings.Mapping?.Organization ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingPosition,
                                ([newSettings.Mapping?.Position ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingIsDeleted,
                                ([newSettings.Mapping?.IsDeleted ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingMiddleName,
                                ([newSettings.Mapping?.MiddleName ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingTeamNumber,
                                ([newSettings.Mapping?.TeamNumber ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapMappingLinkEmail,
                                ([newSettings.Mapping?.LinkEmail ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapGroupMappingUid,
                                ([newSettings.GroupMapping?.Uid ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapGroupMappingName,
                                ([newSettings.GroupMapping?.Name ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapGroupMappingDescription,
                                ([newSettings.GroupMapping?.Description ?? string.Empty])
                            },
                            {
                                UserActionJsonValueKeys.LdapGroupMappingMember,
                                ([newSettings.GroupMapping?.Member ?? string.Empty])
                            }
                        }
                    })
                }
            });
        }

        /// <summary>
        /// Builds the LDAP section of the response from the stored LDAP settings, or from the
        /// default pack's when none are stored. The field mapping comes from the stored settings
        /// only when LDAP is enabled and a mapping was saved; otherwise service defaults and fixed
        /// group attribute names are used.
        /// </summary>
        private void LdapSettings(
            CustomerSettingDataModel settings,
            CustomerSettingDataModel defaultSettings,
            CustomerInfoModel model)
        {
            // ldapSettings chooses between stored and default for the connection fields, but the
            // mapping below is read only from settings.Ldap. With no stored LDAP section, the
            // default branch therefore always applies.
            var ldapSettings = settings.Ldap ?? defaultSettings.Ldap;
            model.Settings.Ldap = new ContractSettings.LdapSettingsModel
            {
                Enabled = ldapSettings.Enabled,
                AccountFilter = ldapSettings.AccountFilter,
                DN = ldapSettings.DN,
                Domain = ldapSettings.Domain,
                GroupDn = ldapSettings.GroupDn,
                GroupEnabled = ldapSettings.GroupEnabled,
                GroupFilter = ldapSettings.GroupFilter,
                Login = ldapSettings.Login,
                Port = ldapSettings.Port,
                Server = ldapSettings.Server,
                UserFilter = ldapSettings.UserFilter,
                UseSsl = ldapSettings.UseSsl,
                ReferralFollowing = ldapSettings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService),
            };

            // Null when there is no stored LDAP section or it has no mapping.
            var mappingSettings = settings.Ldap?.Mapping;
            // This condition and the one below exclude each other and together cover every case,
            // so exactly one of the two mapping blocks runs.
            if (ldapSettings.Enabled && mappingSettings != null)
            {
                model.Settings.Ldap.Mapping = new LdapFieldsMapping()
                {
                    BirthDate = mappingSettings.BirthDate,
                    Email = mappingSettings.Email,
                    FirstName = mappingSettings.FirstName,
                    Login = mappingSettings.Login,
                    Phone = mappingSettings.Phone,
                    PrincipalName = mappingSettings.PrincipalName,
                    SecondName = mappingSettings.SecondName,
                    City = mappingSettings.City,
                    Position = mappingSettings.Position,
                    Organization = mappingSettings.Organization,
                    IsDeleted = mappingSettings.IsDeleted,
                    MiddleName = mappingSettings.MiddleName,
                    TeamNumber = mappingSettings.TeamNumber,
                    LinkEmail = mappingSettings.LinkEmail
                };

                // A missing group mapping becomes an empty model, so the response carries a group
                // mapping object with null fields.
                var mappingGroupSettings = settings.Ldap.GroupMapping ?? new();
                model.Settings.Ldap.GroupMapping = new LdapGroupFieldsMapping
                {
                    Description = mappingGroupSettings.Description,
                    Name = mappingGroupSettings.Name,
                    Uid = mappingGroupSettings.Uid,
                    Member = mappingGroupSettings.Member
                };
            }

            // Runs when LDAP is disabled, or enabled with no stored mapping. In both cases the
            // response shows the default field mapping and not any stored one.
            if (!ldapSettings.Enabled ||
                (ldapSettings.Enabled && mappingSettings == null))
            {
                var mapping = _customerSettingsService.GetDefaultLdapMapFields();
                model.Settings.Ldap.Mapping = new LdapFieldsMapping
                {
                    BirthDate = mapping.BirthDate,
                    Email = mapping.Email,
                    FirstName = mapping.FirstName,
                    Login = mapping.Login,
                    Phone = mapping.Phone,
                    PrincipalName = mapping.PrincipalName,
                    SecondName = mapping.SecondName,
                    City = mapping.City,
                    Position = mapping.Position,
                    Organization = mapping.Organization,
                    IsDeleted = mapping.IsDeleted,
                    MiddleName = mapping.MiddleName
                };

                // Fixed group attribute names are used here, so a disabled or unmapped
                // configuration always presents the same group mapping.
                model.Settings.Ldap.GroupMapping = new LdapGroupFieldsMapping
                {
                    Description = "description",
                    Member = "member",
                    Name = "cn",
                    Uid = "objectSid"
                };
            }
        }

        /// <summary>
        /// Copies the customer's listing fields into the API model. UsersCount and RolesCount are
        /// left for GetList to fill.
        /// </summary>
        private static CustomerModel MapCustomerModel(Customer customer)
        {
            return new()
            {
                Id = customer.Id,
                Title = customer.Title,
                Company = customer.Company,
                DateOfCreate = customer.CreatedAt,
                ParentName = customer.ParentName,
                IsParentSettings = customer.IsParentSettings,
                OwnerId = customer.OwnerId,
                Domain = customer.Domain,
                Alias = customer.Alias
            };
        }

        /// <summary>
        /// Loads a customer only after confirming the user may access it. A customer that is
        /// missing, or whose status is anything other than Active, fails with code 51015.
        /// </summary>
        private Customer CheckRights(int id, User user)
        {
            // Access is checked before the lookup, so a user without rights gets 51006 even for an
            // id that does not exist.
            if (!_customerScopeAccessService.HasAccess(user, id))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }

            var customerModel = _customerService.GetById(id);

            // The property pattern matches only a non-null customer whose Status is Active, so one
            // check handles both null and inactive customers.
            if (customerModel is not { Status: CustomerStatus.Active })
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51015,
                    message: "CustomerIsNotExists");
            }

            return customerModel;
        }

        /// <summary>
        /// Returns one page of the customers the user may access, each with its user and role
        /// counts. The counts are fetched for the whole page in two repository calls and then
        /// matched to the items in memory.
        /// </summary>
        public object GetList(GetCustomersRequest request, User user)
        {
            var response = new BasePagedResponse<CustomerModel>
            {
                TotalCount = 0,
                Items = new List<CustomerModel>(0)
            };

            // The accessible ids are passed to the filter query, so customers outside the user's
            // scope never reach the page or the total count.
            var customersFilter = _customerScopeAccessService.GetAccessibleCustomerIds(user);

            var customers = _customerService
                .GetByFilters(new GetCustomerListRequest
                {
                    Count = request.Count,
                    CustomersFilter = customersFilter.ToList(),
                    ForceCustomerId = request.ForceCustomerId,
                    SkipCustomers = request.SkipCustomers,
                    Offset = request.Offset,
                    Query = request.Query,
                }, out var totalCount)
                .ToList();

            // totalCount comes from the filtered query's out parameter and counts all matches, not
            // just this page.
            response.TotalCount = totalCount;
            response.Items = customers.Select(x => MapCustomerModel(x)).ToList();

            var ids = customers.Select(x => x.Id).ToList();

            // Both counters are loaded only for the ids on this page, and materialised so the
            // per-item lookups below do not run the query again.
            var usersCount = _customerRepository.UsersCount(ids).ToList();
            var rolesCount = _customerRepository.RolesCount(ids).ToList();

            foreach (var item in response.Items)
            {
                // A customer missing from a counter result gets 0. Each item scans the counter
                // lists, so a page of n customers costs about n times the counter rows.
                item.UsersCount = usersCount.FirstOrDefault(x => x.Entity == item.Id)?.Count ?? 0;
                item.RolesCount = rolesCount.FirstOrDefault(x => x.Entity == item.Id)?.Count ?? 0;
            }

            return response;
        }

        /// <summary>
        /// Publishes an AutoCreateEmailIntegrationForCustomer message and returns the customer. No
        /// emails are created in this method itself; the message is the only effect here.
        /// </summary>
        public Customer CreateEmails(
            User user,
            int? id = null)
        {
            // Without an explicit id, the acting user's own customer is used. CheckRights still
            // runs, so the customer must be accessible and Active.
            var customerId = id ?? user.CustomerId;
            var customer = CheckRights(customerId, user);
            _bus.Publish(new AutoCreateEmailIntegrationForCustomer
            {
                CustomerId = customerId
            });

            return customer;
        }

        /// <summary>
        /// Returns a customer's details with its user count, roles and child customers. When
        /// extended is true, it also returns the full settings, assembled from stored values,
        /// default-pack fallbacks and lookups in other services.
        /// </summary>
        public CustomerInfoModel GetInfo(
            User user,
            int id,
            bool extended = false)
        {
            var customerModel = CheckRights(id, user);
            // A customer with no users returns no counter row, and that is shown as 0.
            var counter = _customerRepository.UsersCount(new[] { id }).FirstOrDefault()?.Count ?? 0;
            var model = customerModel.MapCustomerInfoModel(counter);
            model.Roles = _roleRepository
                .GetByCustomer(new List<int>() { customerModel.Id })
                .Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();

            model.Children = _customerRepository
                .GetChild(customerModel.Id)
                .Select(x => new CatalogValue { Id = x.Id, Name = x.Title }).ToList();

            if (extended)
            {
                var settings = _customerSettingsService.Get(customerModel.Id);
                var defaultSettings = _customerSettingsService.GetDefaultPackSettings();

                // Settings must be created before the helper calls below, because every helper
                // writes into model.Settings.
                model.Settings = new ServerSettingsModel();
                IpSettings(settings, defaultSettings, model);

                // The order of these helpers does not matter, since each writes a separate
                // section. IpSettings, PassEnterSettings and LdapSettings read settings without a
                // null check, so a null settings value would fail there.
                PassEnterSettings(model, settings, defaultSettings);
                LdapSettings(settings, defaultSettings, model);
                NotificationSettings(settings, customerModel, model);
                PasswordSettings(settings, model);
                ExternalLinkSettings(settings, model);
                // A customer with no stored quota rules is shown with QuotaRules.None.
                model.Settings.QuotaRules = settings.QuotaRules ?? QuotaRules.None;
                // A stored time zone id is resolved through the calendar service; without one the
                // UTC time zone is returned.
                model.Settings.TimeZone = settings.TimeZoneId.HasValue
                    ? _calendarService.GetTimeZonesById(settings.TimeZoneId.Value)
                    : _calendarService.GetUtcTimeZone();
                // Stored role ids are resolved to id and name pairs through the role repository;
                // no stored access settings gives IsDisabled false and an empty role list.
                model.Settings.RoomsRoleAccess = new RoomsRoleAccessModel
                {
                    IsDisabled = settings.RoomsRoleAccess?.IsDisabled ?? false,
                    Roles = _roleRepository
                        .Get(settings.RoomsRoleAccess?.RoleIds ?? new List<long>(0))
                        .Select(x => new CatalogValue { Id = x.Id, Name = x.Name })
                        .ToList()
                };

                // Missing export settings are shown as disabled, with an empty host, port 0, CEF
                // format and TCP transport.
                model.Settings.ExportUserActionsSettings = new ExportUserActionsSettingsModel
                {
                    IsEnabled = settings.ExportUserActionsSettings?.IsEnabled ?? false,
                    Host = settings.ExportUserActionsSettings?.Host ?? string.Empty,
                    Port = settings.ExportUserActionsSettings?.Port ?? 0,
                    Format = settings.ExportUserActionsSettings?.Format ?? SiemFormat.CEF,
                    Transport = settings.ExportUserActionsSettings?.Transport ?? SiemTransport.Tcp
                };

                model.Settings.Culture = customerModel.Culture;
                model.Settings.StorageId = settings.Storage?.Id;
                model.Settings.DocVersionsLimit = settings.DocVersionsLimit;
                model.Settings.ShowFolderStructureOnNavigation = settings.ShowFolderStructureOnNavigation;
                model.Settings.UsersEntitiesEventsSubscriptionSetting = settings.UsersEntitiesEventsSubscriptionSetting;
                model.Settings.LocalNetworks = settings.LocalNetworks ?? new();
                // The enabled flag comes from the settings model's IsLocalNetworksEnabled method,
                // not straight from the stored field.
                model.Settings.LocalNetworksEnabled = settings.IsLocalNetworksEnabled();
                // Retention settings are read from their own service by customer id and converted
                // to response models; a null view stays null.
                model.Settings.ClearDirectoriesSettings =
                    MapToResponse(
                        _directoriesRetentionPeriodSettingsService.GetCustomerDirectoryRetentionPeriodSettingList(id));
            }

            return model;
        }

        /// <summary>
        /// Deletes a customer after checking that it exists and that the user may access it. Unlike
        /// CheckRights, existence is checked first and status is not checked, so an inactive
        /// customer can still be deleted.
        /// </summary>
        public void Delete(int id, User user)
        {
            var customer = _customerService.GetById(id);
            if (customer == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51015,
                    message: "CustomerIsNotExists");
            }

            //Проверка прав
            if (!_customerScopeAccessService.HasAccess(user, id))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }
            _customerService.Delete(customer);
        }

        /// <summary>
        /// Validates and saves a customer's main information. Settings are not touched here; they
        /// change only through SetSettings.
        /// </summary>
        public void Update(
            CustomerInfoModel customer,
            User user)
        {
            if (customer == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "EmptyParameter");
            }

            //Проверка прав
            if (!_customerScopeAccessService.HasAccess(user, customer.Id))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }
            
            // The root customer is looked up by the edited customer's id, to tell whether the
            // edited customer is itself the root.
            var main = _customerService.GetRootCustomer(customer.Id);
            // Outside SaaS mode, every customer except the root must name a parent other than
            // itself; a missing parent or a self-reference fails with 51018. In SaaS mode the
            // parent is not checked.
            if (!MessageSettingsHelper.IsSaas(_messageSettingsService) && customer.Id != main.Id)
            {
                if (customer.Parent == null || customer.Parent.Id == customer.Id)
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 51018,
                        message: "ParentNotSet");
                }
            }

            if (string.IsNullOrEmpty(customer.Title))
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51014,
                    message: "EmptyCustomerName");
            }

            // Save main info
            var model = customer.MapCustomer();
            _customerService.Update(model);
        }

        /// <summary>
        /// Creates a customer under a parent the user may access and returns the result of AddNew.
        /// </summary>
        public CustomerInfoModel Add(
            CustomerInfoModel customer,
            User user)
        {
            if (customer == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51021,
                    message: "EmptyCustomer");
            }
	
            var mainUser = user;
            // Outside SaaS mode, a customer whose id is not 1 must name a parent other than
            // itself, or code 56005 is returned. The access check that follows reads
            // customer.Parent.Id whatever the mode.
            if (!MessageSettingsHelper.IsSaas(_messageSettingsService) && customer.Id != 1)
            {
                if (customer.Parent == null || customer.Parent.Id == customer.Id)
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 56005,
                        message: "CanNotSelfParent");
                }
            }

            //Проверка прав
            if (!_customerScopeAccessService.HasAccess(mainUser, (int)customer.Parent.Id))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }

            //Проверка имени заказчика
            if (string.IsNullOrWhiteSpace(customer.Title))
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51014,
                    message: "EmptyCustomerName");
            }

            // Creation, including any later setup, is left to the customers service, which
            // receives the acting user and the flag true.
            return _customerService.AddNew(customer, mainUser, true);
        }

        /// <summary>
        /// Applies one section of a customer's settings, chosen by settings.Type, and returns the
        /// settings object as saved. The steps run in a fixed order: access check, load, one
        /// handler changing currentSettings, save, optional audit save, and an optional
        /// subscription window reset.
        /// </summary>
        public object SetSettings(
            [FromBody]
            SetCustomerSettingsModel settings,
            User user,
            ApiContext apiContext)
        {
            // A null user throws ArgumentNullException, not an ApiException, because it shows a
            // caller error rather than a bad request.
            ArgumentNullException.ThrowIfNull(user);

            if (settings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "EmptyParameter");
            }

            var currentUser = user;

            //Проверка прав
            if (!_customerScopeAccessService.HasAccess(currentUser, settings.CustomerId))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }

            // Loaded once and shared with the handler. Every change a handler makes to this object
            // is persisted by the single Save call below.
            var currentSettings = _customerSettingsService.Get(settings.CustomerId);

            // Only the session duration and user session handlers return an audit record; other
            // handlers either write their own records or write none.
            UserActionData userActionData = null;

            // True only when a subscription setting is stored and explicitly disabled. A missing
            // setting counts as false, so turning it on for the first time does not trigger the
            // reset below.
            var prevSubValue = currentSettings.UsersEntitiesEventsSubscriptionSetting is { IsEnabled: false };

            // A Type that matches no case changes nothing, but the loaded settings are still saved
            // and returned.
            switch (settings.Type)
            {
                case CustomerSettingType.ExternalLinkRules:
                    HandleExternalLinkRulesSettings(settings, currentSettings);
                    break;

                case CustomerSettingType.UserIpType:
                    HandleUserIpSettings(settings, currentSettings, currentUser, apiContext);
                    break;

                case CustomerSettingType.AdminIpType:
                    HandleAdminIpSettings(settings, currentSettings, currentUser, user, apiContext);
                    break;

                case CustomerSettingType.PassEnterCountType:
                    HandlePassEnterCountSettings(settings, currentSettings, currentUser, apiContext);
                    break;

                case CustomerSettingType.SessionDurationType:
                    userActionData = SaveSessionDurationSettings(settings, currentSettings, user, apiContext);
                    break;

                case CustomerSettingType.UserSessions:
                    userActionData = SaveUserSessionSettings(settings, currentSettings, user, apiContext);
                    break;

                case CustomerSettingType.LdapType:
                    SaveLdapSettings(settings, currentSettings, user, apiContext);
                    break;

                case CustomerSettingType.Smtp:
                    HandleSmtpSettings(settings, currentSettings);
                    break;

                case CustomerSettingType.PasswordSecurity:
                    HandlePasswordSecuritySettings(settings, currentSettings);
                    break;

                case CustomerSettingType.QuotaRules:
                    HandleQuotaRulesSettings(settings, currentSettings);
                    break;

                case CustomerSettingType.TimeZoneAndCulture:
                    HandleTimeZoneAndCultureSettings(settings, currentSettings);
                    break;

                case CustomerSettingType.RoomsAccess:
                    HandleRoomsAccessSettings(settings, currentSettings);
                    break;
                    
                case CustomerSettingType.ExportUserActionsSettings:
                    HandleExportUserActionsSettings(settings, currentSettings);
                    break;
                
                case CustomerSettingType.StorageConfigurationSettings:
                    HandleStorageConfigurationSettings(settings, currentSettings);
                    break;
                
                case CustomerSettingType.DocVersionsLimit:
                    HandleDocVersionsLimitSettings(settings, currentSettings);
                    break;
                
                case CustomerSettingType.FolderStructure:
                    HandleFolderStructureSettings(settings, currentSettings);
                    break;
                    
                case CustomerSettingType.ClearDirectoriesSettings:
                    HandleClearDirectoriesSettings(settings);
                    break;

                case CustomerSettingType.UsersEntitiesEventsSubscription:
                    HandleUsersEntitiesEventsSubscriptionSettings(settings, currentSettings);
                    break;

                case CustomerSettingType.CustomerLocalNetworks:
                    HandleCustomerLocalNetworks(settings, currentSettings);
                    break;
            }

            // The whole settings object is saved, including sections the handler did not touch.
            _customerSettingsService.Save(settings.CustomerId, currentSettings);

            // The audit record is saved only after the settings save returns, so a failed save
            // leaves no record of the change.
            if (userActionData != null)
            {
                _userActionService.Save(new List<UserActionData> { userActionData });
            }

            // The subscription window is reset only when the setting moves from explicitly
            // disabled to enabled; if it was already enabled, or not stored before, it is not
            // reset.
            if (prevSubValue && currentSettings.UsersEntitiesEventsSubscriptionSetting is { IsEnabled: true })
            {
                _entitiesEventsSubscriptionService.ResetCustomerSubscriptionsWindow(settings.CustomerId);
            }

            return currentSettings;
        }

        /// <summary>
        /// Replaces the external link settings with the submitted ones. Before that, when rules are
        /// enabled, every role the rules name must exist.
        /// </summary>
        private void HandleExternalLinkRulesSettings(SetCustomerSettingsModel settings, CustomerSettingDataModel currentSettings)
        {
            var externalLinksSettings = settings.Settings?.ExternalLinksSettings;

            if (externalLinksSettings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "EmptyParameter");
            }

            // Roles are checked only when IsEnabledRules is true and the rule list has entries.
            // Disabled rules are saved without checking their roles.
            if (externalLinksSettings.IsEnabledRules && settings.Settings.ExternalLinksSettings.Rules.FastAny())
            {
                var rolesIds = settings.Settings
                    .ExternalLinksSettings.Rules.SelectMany(x => x.Roles)
                    .Select(x => x.Id)
                    .Distinct()
                    .ToList();

                // Compares the number of found roles with the number of distinct ids. For example,
                // roles 3, 3 and 7 give ids 3 and 7; two found roles pass, and one found role
                // fails with 56001.
                var rolesCount = _roleRepository.Get(rolesIds).Count;

                if (rolesCount != rolesIds.Count)
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 56001,
                        message: "RoleNotFound");
                }
            }

            // The request object is stored as it is, so the role names it carries are saved
            // unchanged; GetInfo later replaces them with current names.
            currentSettings.ExternalLinksSettings = externalLinksSettings;
        }

        /// <summary>
        /// Validates and merges the user IP whitelist, replaces the stored one, and saves an audit
        /// record at once, before SetSettings saves the settings.
        /// </summary>
        private void HandleUserIpSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User currentUser,
            ApiContext apiContext)
        {
            var ipSettings = settings.Settings.UserIp;

            // Enabling the whitelist requires at least one address in one of the two request
            // lists, as FastAny reports them; a disabled whitelist may be empty.
            if (ipSettings.Enabled && !ipSettings.IpAdresses.FastAny() && !ipSettings.IpAddresses.FastAny())
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    message: "Don't set ip addresses");
            }

            // Entries from both request lists end up here in order, IpAdresses first, with
            // duplicates kept.
            var allIps = new List<string>();

            // Each entry must parse as a single address or as an IpRange; the first invalid entry
            // stops the request and nothing has been changed yet.
            foreach (var ip in ipSettings.IpAdresses ?? new List<string>(0))
            {
                if (!IPAddress.TryParse(ip, out _) && !IpRange.TryParse(ip, out _))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        message: "Incorrect Ip address");
                }

                allIps.Add(ip);
            }

            foreach (var ip in ipSettings.IpAddresses ?? new List<string>(0))
            {
                if (!IPAddress.TryParse(ip, out _) && !IpRange.TryParse(ip, out _))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        message: "Incorrect Ip address");
                }

                allIps.Add(ip);
            }

            // With no stored whitelist, the default pack's value is used as the old value in the
            // audit record.
            var old = currentSettings.UserIp ?? _customerSettingsService.GetDefaultPackSettings().UserIp;
            currentSettings.UserIp = new CustomerSettingEntities.IpSettingsModel
            {
                Enabled = ipSettings.Enabled,
                IpAddresses = allIps
            };

            // EntityId is the customer whose whitelist changed, and CustomerId is the acting
            // user's customer.
            var userActionIdListAllow = new UserActionData
            {
                Date = DateTime.UtcNow,
                Type = UserActionType.UserIpWhiteList,
                UserId = currentUser.Id,
                EntityType = EntityTypes.Customer,
                EntityId = settings.CustomerId,
                CustomerId = currentUser.CustomerId,
                Json = JsonConvert.SerializeObject(new UserActionJsonBase
                {
                    CustomerId = settings.CustomerId,
                    Context = apiContext,
                    OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        { UserActionJsonValueKeys.IpIsAllowed, [old.Enabled.ToString()] },
                        { UserActionJsonValueKeys.IpList, old.IpAddresses }
                    },
                    NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        {
                            UserActionJsonValueKeys.IpIsAllowed,
                            [currentSettings.UserIp.Enabled.ToString()]
                        },
                        { UserActionJsonValueKeys.IpList, currentSettings.UserIp.IpAddresses }
                    }
                })
            };

            _userActionService.Save(
                new List<UserActionData>
                {
                    userActionIdListAllow,
                });
        }

        /// <summary>
        /// Does for the admin IP whitelist what HandleUserIpSettings does for the user whitelist:
        /// the same checks, the same merge of both lists, and an immediate audit record. Here the
        /// record's CustomerId comes from the user parameter and its UserId from currentUser;
        /// SetSettings passes the same user for both.
        /// </summary>
        private void HandleAdminIpSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User currentUser,
            User user,
            ApiContext apiContext)
        {
            // Enabling requires at least one address in either list, the same as for the user
            // whitelist.
            var ipSettings = settings.Settings.AdminIp;

            if (ipSettings.Enabled && !ipSettings.IpAdresses.FastAny() && !ipSettings.IpAddresses.FastAny())
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    message: "Don't set ip addresses");
            }

            var allIps = new List<string>();

            foreach (var ip in ipSettings.IpAdresses ?? new List<string>(0))
            {
                if (!IPAddress.TryParse(ip, out _) && !IpRange.TryParse(ip, out _))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        message: "Incorrect Ip address");
                }

                allIps.Add(ip);
            }

            foreach (var ip in ipSettings.IpAddresses ?? new List<string>(0))
            {
                if (!IPAddress.TryParse(ip, out _) && !IpRange.TryParse(ip, out _))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        message: "Incorrect Ip address");
                }

                allIps.Add(ip);
            }

            // The default pack's admin whitelist stands in as the old value when none is stored.
            var old = currentSettings.AdminIp ?? _customerSettingsService.GetDefaultPackSettings().AdminIp;
            currentSettings.AdminIp = new CustomerSettingEntities.IpSettingsModel
            {
                Enabled = ipSettings.Enabled,
                IpAddresses = allIps
            };

            // The audit record is saved below before the settings themselves are saved at the end
            // of SetSettings.
            var userActionIdListAdmin = new UserActionData
            {
                Date = DateTime.UtcNow,
                Type = UserActionType.AdminIpWhiteList,
                UserId = currentUser.Id,
                EntityId = settings.CustomerId,
                EntityType = EntityTypes.Customer,
                CustomerId = user.CustomerId,
                Json = JsonConvert.SerializeObject(new UserActionJsonBase
                {
                    Context = apiContext,
                    CustomerId = settings.CustomerId,
                    OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        { UserActionJsonValueKeys.IpIsAllowed, [old.Enabled.ToString()] },
                        { UserActionJsonValueKeys.IpList, old.IpAddresses }
                    },
                    NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        {
                            UserActionJsonValueKeys.IpIsAllowed,
                            [currentSettings.AdminIp.Enabled.ToString()]
                        },
                        { UserActionJsonValueKeys.IpList, currentSettings.AdminIp.IpAddresses }
                    }
                })
            };

            _userActionService.Save(
                new List<UserActionData>
                {
                    userActionIdListAdmin,
                });
        }

        /// <summary>
        /// Replaces the password-attempt counter with the submitted enabled flag and count, and
        /// saves an audit record with the old and new values. The count is stored without range
        /// checks.
        /// </summary>
        private void HandlePassEnterCountSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings,
            User currentUser,
            ApiContext apiContext)
        {
            var passwordEnterSettings = settings.Settings.PassEnterCount;
            // The default pack's counter is used for the audit's old value when nothing is stored.
            var old = currentSettings.PassEnterCount ?? _customerSettingsService.GetDefaultPackSettings().PassEnterCount;

            currentSettings.PassEnterCount = new CustomerSettingEntities.PassEnterCountModel
            {
                Enabled = passwordEnterSettings.Enabled,
                Count = passwordEnterSettings.Count
            };

            // This record sets no EntityId; the customer whose settings changed is recorded only
            // inside the JSON, as CustomerId.
            var userActionPassEnterChanged = new UserActionData
            {
                Date = DateTime.UtcNow,
                Type = UserActionType.PasswordEnterCount,
                UserId = currentUser.Id,
                EntityType = EntityTypes.Customer,
                CustomerId = currentUser.CustomerId,
                Json = JsonConvert.SerializeObject(new UserActionJsonBase
                {
                    Context = apiContext,
                    CustomerId = settings.CustomerId,
                    OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        { UserActionJsonValueKeys.PassEnterIsEnabled, ([old.Enabled.ToString()]) },
                        { UserActionJsonValueKeys.PasswordEnterCount, ([old.Count.ToString()]) }
                    },
                    NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                    {
                        { UserActionJsonValueKeys.PassEnterIsEnabled, ([passwordEnterSettings.Enabled.ToString()]) },
                        { UserActionJsonValueKeys.PasswordEnterCount, ([passwordEnterSettings.Count.ToString()]) }
                    }
                })
            };

            _userActionService.Save(
                new List<UserActionData>
                {
                    userActionPassEnterChanged,
                });
        }

        /// <summary>
        /// No checks are made here; converting the submitted SMTP settings into the stored form is
        /// left to MapSettingsSmtp.
        /// </summary>
        private void HandleSmtpSettings(SetCustomerSettingsModel settings, CustomerSettingDataModel currentSettings)
        {
            var settingsSmtp = settings.Settings.Smtp;
            currentSettings.Smtp = _customerSettingsService.MapSettingsSmtp(settingsSmtp);
        }

        /// <summary>
        /// Checks the submitted password policy and stores a copy of it. The minimum length must
        /// lie between 8 and 30 inclusive.
        /// </summary>
        private static void HandlePasswordSecuritySettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            var passwordSecuritySettings = settings.Settings?.PasswordSecurity;

            if (passwordSecuritySettings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55001,
                    message: "NotConfiguredPasswordSecurity");
            }

            // For example, 7 and 31 fail with code 55002, while 8 and 30 are accepted.
            if (passwordSecuritySettings.MinLength < 8 ||
                passwordSecuritySettings.MinLength > 30)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55002,
                    message: "IncorrectPasswordSecurityMinLength");
            }

            // A new stored object is built, so the request model is not kept as part of the
            // settings.
            currentSettings.PasswordSecurity = new PasswordSecurity
            {
                MinLength = passwordSecuritySettings.MinLength,
                UseCapitalLetters = passwordSecuritySettings.UseCapitalLetters,
                UseDigital = passwordSecuritySettings.UseDigital,
                UseSpecialCharacters = passwordSecuritySettings.UseSpecialCharacters,
                UseLowLetter = passwordSecuritySettings.UseLowLetter,
                UseAllowedSpecialCharacters = passwordSecuritySettings.UseAllowedSpecialCharacters
            };
        }

        /// <summary>
        /// Stores the submitted quota rules; a request without them fails with 55013.
        /// </summary>
        private static void HandleQuotaRulesSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            if (settings?.Settings?.QuotaRules == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55013,
                    message: "EmptyQuotaRules");
            }

            currentSettings.QuotaRules = settings.Settings.QuotaRules;
        }

        /// <summary>
        /// Stores the time zone id in the settings and writes the culture straight to the customer
        /// record. The culture change is saved at once, before SetSettings saves the settings.
        /// </summary>
        private void HandleTimeZoneAndCultureSettings(
            SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            // A missing time zone maps to id 0, which fails the same way as an id the calendar
            // service cannot find: code 55014.
            var timeZoneId = settings.Settings?.TimeZone?.Id ?? 0;
            if (timeZoneId == 0 ||
                _calendarService.GetTimeZonesById(timeZoneId) == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55014,
                    message: "EmptyTimeZone");
            }

            if (string.IsNullOrWhiteSpace(settings.Settings?.Culture))
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55023,
                    message: "EmptyCulture");
            }

            // Only the id is stored; GetInfo resolves it to a full time zone when reading.
            currentSettings.TimeZoneId = settings.Settings.TimeZone.Id;

            // The customer is loaded and updated here, because culture lives on the customer
            // record and not in the settings object.
            var customer = _customerService.GetById(settings.CustomerId);
            customer.Culture = settings.Settings.Culture;
            _customerService.Update(customer);
        }

        /// <summary>
        /// Stores the rooms access flag together with the role ids that the role repository returns
        /// for the submitted roles.
        /// </summary>
        private void HandleRoomsAccessSettings(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            var roomsAccess = settings.Settings?.RoomsRoleAccess;

            if (roomsAccess == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55017,
                    message: "EmptyRoomsRoleAccess");
            }

            // Ids are taken from the repository's result, not from the request, so only ids the
            // repository returns are stored; without roles an empty list is stored.
            currentSettings.RoomsRoleAccess = new RoomsRoleAccess
            {
                IsDisabled = roomsAccess.IsDisabled,
                RoleIds = roomsAccess.Roles.FastAny()
                    ? _roleRepository.Get(roomsAccess.Roles.Select(x => x.Id).ToList()).Select(x => x.Id).ToList()
                    : new List<long>(0)
            };
        }

        /// <summary>
        /// Checks and stores the settings for exporting user actions to a SIEM server, and updates
        /// the export schedule status. When export is enabled, the server must accept a test
        /// connection first.
        /// </summary>
        private void HandleExportUserActionsSettings(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            var exportSettings = settings.Settings?.ExportUserActionsSettings;

            if (exportSettings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55018,
                    message: "Не заданы настройки экспорта действий пользователей.");
            }

            // Transport is checked even when export is disabled, so an undefined enum value always
            // fails with 55028.
            if (!Enum.IsDefined(exportSettings.Transport))
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55028,
                    message: "Недопустимый транспорт SIEM. Допустимые значения: TCP или UDP.");
            }

            // Host, port and connection are checked only when export is enabled; disabled settings
            // are saved without checks.
            if (exportSettings.IsEnabled)
            {
                if (string.IsNullOrWhiteSpace(exportSettings.Host))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 55020,
                        message: "Не указан адрес SIEM-сервера.");
                }

                if (exportSettings.Port == 0)
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 55021,
                        message: "Не указан порт SIEM-сервера.");
                }

                // Any exception from the check, including a timeout, is logged and turned into
                // code 55019, so the caller always gets an ApiException and the settings stay
                // unchanged.
                try
                {
                    CheckSiemConnection(exportSettings.Host, exportSettings.Port, exportSettings.Transport);
                }
                catch (Exception ex)
                {
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning(ex,
                            "SIEM connection check failed. Host: {Host}, Port: {Port}, Transport: {Transport}",
                            exportSettings.Host, exportSettings.Port, exportSettings.Transport);
                    }

                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 55019,
                        message: "Не удалось подключиться к SIEM-серверу. Проверьте адрес, порт и транспорт.");
                }
            }

            // Saved only after all checks pass, with the type name written in full to separate the
            // stored settings type from the request model of the same name.
            currentSettings.ExportUserActionsSettings = new Storage.Server.Services.Settings.Entities.CustomerSetting.ExportUserActionsSettings
            {
                IsEnabled = exportSettings.IsEnabled,
                Host = exportSettings.Host,
                Port = exportSettings.Port,
                Format = exportSettings.Format,
                Transport = exportSettings.Transport
            };

            // The export schedule is switched at once, through the user action service, before the
            // settings save that follows in SetSettings.
            _userActionService.ChangeExportScheduleStatus(settings.CustomerId,
                exportSettings.IsEnabled ? ActionExportStatus.Enabled : ActionExportStatus.Disabled);
        }

        /// <summary>
        /// Applies to each connection check as a whole: the DNS lookup for UDP, or the TCP connect.
        /// </summary>
        private static readonly TimeSpan SiemConnectTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Checks that a SIEM server can be reached, and throws on failure. For UDP only the host
        /// name is resolved and the port is not used; for TCP a connection is opened and closed
        /// again.
        /// </summary>
        private static void CheckSiemConnection(string host, int port, SiemTransport transport)
        {
            using var cts = new CancellationTokenSource(SiemConnectTimeout);

            if (transport == SiemTransport.Udp)
            {
                // UDP sockets are connectionless; validate that the host resolves.
                var addresses = Dns.GetHostAddressesAsync(host, cts.Token).GetAwaiter().GetResult();
                // An empty address list is treated as a failure so the caller reports it like any
                // other connection error.
                if (addresses.Length == 0)
                {
                    throw new InvalidOperationException($"Host {host} has no addresses");
                }

                return;
            }

            // The client is disposed when the method returns, so the test connection is closed
            // right after it opens.
            using var tcp = new System.Net.Sockets.TcpClient();
            // Blocks until the connection opens, the connect fails, or the token is cancelled
            // after SiemConnectTimeout; cancellation throws, and the caller handles that like any
            // other error.
            tcp.ConnectAsync(host, port, cts.Token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Points the customer's settings at an existing storage configuration.
        /// </summary>
        private void HandleStorageConfigurationSettings(SetCustomerSettingsModel settings, CustomerSettingDataModel currentSettings)
        {
            // StorageId takes precedence over Storage.Id; for example, StorageId 5 with a Storage
            // object whose Id is 8 uses 5.
            var storageId = settings.Settings.StorageId ?? settings.Settings.Storage?.Id;

            if (!storageId.HasValue)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55026,
                    message: "EmptyStorageConfigurationSettings"
                );
            }

            // An unknown id fails with 51001 and a message that names the id.
            var storage = _storageConfigurationRepository.GetStorageConfigurationById(storageId.Value);
            if (storage == null)
            {
                throw new ApiException(status: ApiStatusCode.BadRequest, statusCode: 51001,
                    message: $"Storage configuration with id: \"{storageId}\" was not found.");
            }

            // The whole configuration object from the repository is stored, not just its id;
            // GetInfo reads its Id back.
            currentSettings.Storage = storage;
        }
        
        /// <summary>
        /// Stores the document version limit; a request without a value fails with 55025. The value
        /// itself is not range checked.
        /// </summary>
        private static void HandleDocVersionsLimitSettings(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            if (!settings.Settings.DocVersionsLimit.HasValue)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 55025,
                    message: "EmptyDocVersionsLimit"
                );
            }

            currentSettings.DocVersionsLimit = settings.Settings.DocVersionsLimit.Value;
        }
        
        /// <summary>
        /// Stores whether the folder structure is shown in navigation; a missing value fails with
        /// 51012.
        /// </summary>
        private static void HandleFolderStructureSettings(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            if (!settings.Settings.ShowFolderStructureOnNavigation.HasValue)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "EmptyParameter");
            }
                
            currentSettings.ShowFolderStructureOnNavigation = settings.Settings.ShowFolderStructureOnNavigation.Value;
        }

        /// <summary>
        /// Stores the subscription setting object as submitted. SetSettings compares it with the
        /// earlier value to decide whether to reset the subscription window.
        /// </summary>
        private static void HandleUsersEntitiesEventsSubscriptionSettings(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            if (settings.Settings.UsersEntitiesEventsSubscriptionSetting == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "EmptyParameter");
            }

            currentSettings.UsersEntitiesEventsSubscriptionSetting =
                settings.Settings.UsersEntitiesEventsSubscriptionSetting;
        }

        /// <summary>
        /// Upserts the directory retention settings through their own service, not through
        /// currentSettings. The mapped result of the upsert replaces ClearDirectoriesSettings in
        /// the request object.
        /// </summary>
        private void HandleClearDirectoriesSettings(SetCustomerSettingsModel settings)
        {
            if (settings.Settings.ClearDirectoriesSettings == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51012,
                    message: "ClearDirectoriesSettings is empty");
            }

            // The request is converted with CustomerClearDirectorySettingsResponse.ToRequest,
            // upserted for the customer, and the returned view mapped back to the response form.
            settings.Settings.ClearDirectoriesSettings = MapToResponse(
                _directoriesRetentionPeriodSettingsService.UpsertCustomerDirectoryRetentionPeriodSetting(
                    settings.CustomerId,
                    CustomerClearDirectorySettingsResponse.ToRequest(settings.Settings.ClearDirectoriesSettings)));
        }
        
        /// <summary>
        /// Validates and stores the customer's named local networks and their enabled flag.
        /// </summary>
        private void HandleCustomerLocalNetworks(SetCustomerSettingsModel settings,
            CustomerSettingDataModel currentSettings)
        {
            // A missing list becomes an empty one, which clears the stored networks.
            var localNetworks = settings.Settings?.LocalNetworks ?? [];
            
            // local validation (for exceptions)
            foreach (var (name, ip) in localNetworks)
            {
                // Each entry is taken apart into a name and an address; a blank name fails with
                // 51012.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 51012,
                        message: "Empty name parameter");
                }

                // The address must be a single IP address or an IpRange, and the error message
                // includes the rejected value.
                if (!IPAddress.TryParse(ip, out _) && !IpRange.TryParse(ip, out _))
                {
                    throw new ApiException(
                        status: ApiStatusCode.BadRequest,
                        statusCode: 51012,
                        message: $"Incorrect Ip address \"{ip}\"");
                }
            }

            // All entries pass the checks before anything is stored, so a single bad entry leaves
            // the stored list unchanged.
            currentSettings.LocalNetworks = localNetworks;
            // Without an explicit flag, networks are enabled when the list has entries; for
            // example, two entries give true and an empty list gives false.
            currentSettings.LocalNetworksEnabled =
                settings.Settings?.LocalNetworksEnabled ?? localNetworks.Count > 0;
        }

        /// <summary>
        /// Creates an LDAP sync task, checks the stored LDAP settings against the directory, and
        /// publishes a GetUserByLdapMessage that carries the task id. The id is returned so callers
        /// can follow the run through GetLdapSyncHistory.
        /// </summary>
        public long StartLdapSync(int customerId, User user)
        {
            if (!_customerScopeAccessService.HasAccess(user, customerId))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }

            var customer = _customerService.GetById(customerId);
            if (customer == null)
            {
                throw new ApiException(
                    status: ApiStatusCode.BadRequest,
                    statusCode: 51015,
                    message: "CustomerIsNotExists");
            }

            // The task is saved with status Created before any checks, so even a run that fails
            // its checks leaves a task record, which FailLdapSyncTask then marks as failed.
            var task = _taskRepository.Save(new UserTask
            {
                UserId = user.Id,
                Type = UserTaskType.LdapSync,
                Status = UserTaskStatus.Created,
                Json = LdapSyncTaskData.CreateJson(customerId, "manual")
            });

            // These are the settings that the connection, group and mapping checks below are run
            // against.
            var settings = _customerSettingsService.Get(customerId);
            LdapSyncSchedule schedule;

            // Validate the settings against the directory before publishing the run;
            // a failed check marks the task as failed.
            try
            {
                _ldapProviderAuthService.Test(settings.Ldap);
                schedule = _ldapSyncScheduleRepository.Get(customerId);
                _ldapProviderAuthService.CheckGroups(settings.Ldap);
                _ldapProviderAuthService.CheckMapping(settings.Ldap);
            }
            catch
            {
                // Any failure marks the task as failed and then rethrows the original exception
                // unchanged to the caller.
                FailLdapSyncTask(task.Id);
                throw;
            }

            // The settings are read again after the checks, so the published message carries the
            // LDAP settings as they are stored at publish time.
            settings = _customerSettingsService.Get(customerId);
            // ChangeDate is the schedule's last date, or null when no schedule exists for the
            // customer.
            _bus.Publish(new GetUserByLdapMessage
            {
                Customer = customer,
                Settings = settings.Ldap,
                ChangeDate = schedule?.LastDate,
                TaskId = task.Id
            });

            return task.Id;
        }

        /// <summary>
        /// Marks a just-created sync task as failed. Errors are logged and swallowed
        /// so that they do not mask the original failure.
        /// </summary>
        private void FailLdapSyncTask(long taskId)
        {
            try
            {
                // Formatted as UTC with milliseconds and a literal Z, using the invariant culture
                // so the text does not depend on the server's locale.
                var finishedAt = DateTime.UtcNow.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                    System.Globalization.CultureInfo.InvariantCulture);
                // Merges a stage value of 6 and the finish time into the task's JSON; the text is
                // built by hand and contains only the number and the formatted timestamp.
                _taskRepository.MergeJson(
                    taskId,
                    "{\"stage\":" + 6 +
                    ",\"finishedAt\":\"" + finishedAt + "\"}");
                // The task is set to Failed with a progress value of 0.
                _taskRepository.SetStatus(
                    taskId, UserTaskStatus.Failed, 0d);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LdapSync task {TaskId} fail error: {ExMessage}", taskId, ex.Message);
            }
        }

        /// <summary>
        /// Returns the customer's recent LDAP sync runs, built from the stored tasks, after an
        /// access check.
        /// </summary>
        public List<LdapSyncRunModel> GetLdapSyncHistory(
            int customerId,
            User user,
            int limit)
        {
            if (!_customerScopeAccessService.HasAccess(user, customerId))
            {
                throw new ApiException(
                    status: ApiStatusCode.Forbidden,
                    statusCode: 51006,
                    message: "NoRights");
            }

            // Limits the number of rows: 0 or a negative value gives 20, 50 stays 50, and 500 is
            // capped at 100.
            var safeLimit = limit <= 0 ? 20 : Math.Min(limit, 100);

            return LdapSyncRunModel.FromTasks(_taskRepository.GetLdapSyncByCustomer(customerId, safeLimit));
        }

        /// <summary>
        /// Converts the retention settings view into its response form; a null view gives null, and
        /// each nested setting is converted by the overload below.
        /// </summary>
        private static CustomerClearDirectorySettingsResponse MapToResponse(
            CustomerClearDirectorySettingsView view)
        {
            if (view == null)
            {
                return null;
            }

            return new CustomerClearDirectorySettingsResponse
            {
                ClearGlobalTrashSettings = MapToResponse(view.ClearGlobalTrashSettings),
                ClearUserTrashSettings = MapToResponse(view.ClearUserTrashSettings),
            };
        }

        /// <summary>
        /// Copies the directory id and both periods from the view's Setting, together with the
        /// overlapping settings; a null view gives null.
        /// </summary>
        private static DirectoryRetentionPeriodSettingResponse MapToResponse(DirectoryRetentionPeriodSettingView view)
        {
            if (view == null)
            {
                return null;
            }

            return new DirectoryRetentionPeriodSettingResponse
            {
                DirectoryId = view.Setting.DirectoryId,
                RetentionPeriod = view.Setting.RetentionPeriod,
                NotificationPeriod = view.Setting.NotificationPeriod,
                OverlappingSettings = view.OverlappingSettings
            };
        }
    }
}
