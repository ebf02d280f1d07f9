/*
 * Builds and edits user profiles for the admin and self-service API. GetProfile puts together one
 * UserProfileData from the user record, the contact JSON, roles, positions, customer, linked
 * mailboxes, active sessions, quota metrics, settings and directory retention settings. Save takes
 * one of two paths. A positive Id updates the single section named by the request type. Any other
 * Id validates the data, then registers a new user and attaches a mailbox, roles, positions, an
 * avatar and a linked email. Every path checks customer-scope access before it changes anything,
 * and the service keeps no state of its own beyond the caches it invalidates.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.iCalendar.CalDav.Server.VTimezone;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Models.V2.UserProfile;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Settings.Entities.UserSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;
using System.Net;
using ErrorCode = Storage.Server.Common.Consts.ErrorCode;
using System.Text.RegularExpressions;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Сервис профиля пользователя
/// </summary>
public sealed class UserProfileService : IUserProfileService
{
    /// <summary>
    /// Only stores the injected services; the logger is the one dependency that is created here,
    /// from the factory.
    /// </summary>
    public UserProfileService(
        IAccessTokenRepository tokenRepository,
        IRegistrationService registrationService,
        ILoggerFactory loggerFactory,
        IEmailNotifyService emailNotifyService,
        IFileRepository fileRepository,
        IUserQuotaService userQuotaService,
        IExternalStorageFactory externalStorageFactory,
        ISingleRmqBus bus,
        IRoleService roleService,
        IUserSettingsService userSettingsService,
        IEmailService emailService,
        IUserService userService,
        ICustomersService customersService,
        IUserPositionsService userPositionsService,
        IMessageSettingsService messageSettingsService,
        IChatUserManager userManager,
        IEmailServerIntegrationService emailServerIntegrationService,
        ICustomerSettingsService customerSettingsService,
        IQuotaRelationsService quotaRelationsService,
        IDirectoryService directoryService,
        ICache<string, Models.Settings.DeviceSettingsResponse> settingsCache,
        ICache<string, List<Storage.Server.Services.Documents.Entities.DocumentDirectoryDataModel>> directoryCache,
        IUserEmailService userEmailService,
        ICustomerScopeAccessService customerScopeAccessService,
        IEmailServerRepository emailServerRepository,
        IDirectoriesRetentionPeriodSettingsService directoriesRetentionPeriodSettingsService,
        IXssProtectionService xssProtectionService,
        IUserCacheService userCacheService,
        IUserAdminAuditService userAdminAuditService)
    {
        _tokenRepository = tokenRepository;
        _registrationService = registrationService;
        _logger = loggerFactory.CreateLogger<UserProfileService>();
        _emailNotifyService = emailNotifyService;
        _fileRepository = fileRepository;
        _userQuotaService = userQuotaService;
        _externalStorageFactory = externalStorageFactory;
        _bus = bus;
        _roleService = roleService;
        _userSettingsService = userSettingsService;
        _emailService = emailService;
        _userService = userService;
        _customersService = customersService;
        _userPositionsService = userPositionsService;
        _messageSettingsService = messageSettingsService;
        _userManager = userManager;
        _emailServerIntegrationService = emailServerIntegrationService;
        _customerSettingsService = customerSettingsService;
        _quotaRelationsService = quotaRelationsService;
        _directoryService = directoryService;
        _settingsCache = settingsCache;
        _directoryCache = directoryCache;
        _userEmailService = userEmailService;
        _customerScopeAccessService = customerScopeAccessService;
        _emailServerRepository = emailServerRepository;
        _directoriesRetentionPeriodSettingsService =
            directoriesRetentionPeriodSettingsService;
        _xssProtectionService = xssProtectionService;
        _userCacheService = userCacheService;
        _userAdminAuditService = userAdminAuditService;
    }

    /// <summary>
    /// Upper bound on how many active access tokens GetProfile asks the repository for when it
    /// fills Connections.
    /// </summary>
    private const int MaxProfileConnections = 50;

    private readonly ILogger _logger;
    private readonly IAccessTokenRepository _tokenRepository;
    private readonly IRegistrationService _registrationService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IFileRepository _fileRepository;
    private readonly IUserQuotaService _userQuotaService;
    private readonly IExternalStorageFactory _externalStorageFactory;
    private readonly ISingleRmqBus _bus;
    private readonly IRoleService _roleService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IEmailService _emailService;
    private readonly IUserService _userService;
    private readonly ICustomersService _customersService;
    private readonly IUserPositionsService _userPositionsService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IChatUserManager _userManager;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IQuotaRelationsService _quotaRelationsService;
    private readonly IDirectoryService _directoryService;
    private readonly IUserEmailService _userEmailService;
    private readonly IEmailServerRepository _emailServerRepository;
    /// <summary>
    /// Keyed by the user id as a string; UpdateProfile sets the entry for the edited user to null
    /// once a section handler has run without throwing.
    /// </summary>
    private readonly ICache<string, Models.Settings.DeviceSettingsResponse> _settingsCache;
    /// <summary>
    /// Cleared as a whole when a user moves to another customer, because directory data can depend
    /// on the customer.
    /// </summary>
    private readonly ICache<string, List<Storage.Server.Services.Documents.Entities.DocumentDirectoryDataModel>> _directoryCache;
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly IDirectoriesRetentionPeriodSettingsService _directoriesRetentionPeriodSettingsService;
    private readonly IXssProtectionService _xssProtectionService;
    private readonly IUserCacheService _userCacheService;
    private readonly IUserAdminAuditService _userAdminAuditService;

    /// <inheritdoc />
    public UserProfileData GetProfile(long id, User currentUser, string host, AccessToken token)
    {
        // Deleted users are treated the same as missing ones (BadRequest). Viewers may always read
        // their own profile; for anyone else they need scope access to the target's customer,
        // otherwise NotAcceptable.
        ArgumentNullException.ThrowIfNull(currentUser);
        var user = _userService.GetByIds(new List<long> { id }, true)
            .FirstOrDefault();

        if (user == null || user.Status == UserStatus.Deleted)
        {
            throw new ApiException(ApiStatusCode.BadRequest, Txt.TheUserDoesntExist);
        }

        if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);

        // The contact JSON carries only the additional email and phone; when it is empty those two
        // fields come out null in the response.
        ContactAdditional contactAdditional = null;

        if (!String.IsNullOrEmpty(user.Contact?.Json))
        {
            contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);
        }

        var result = new UserProfileData
        {
            Id = id,
            Status = user.Status,
            UserType = user.Type,
            Credentials = new UserProfileCredentials
            {
                Email = user.Email,
                Login = user.Login,
                PasswordResetUrl = _emailNotifyService.GetResetPasswordByUserLink(user),
                IsConfirmed = user.Contact.IsConfirmed,
                AdditionalEmail = contactAdditional?.AdditionalEmail,
            },
            Common = new UserProfileCommon
            {
                BirthDate = user.Contact.BirthDate,
                Address = user.Contact.Address,
                DateOfCreate = user.DateOfCreate,
                FirstName = user.Contact.FirstName,
                SurName = user.Contact.Surname,
                MiddleName = user.Contact.MiddleName,
                Gender = user.Gender,
                Phone = user.Contact.PhoneNumber,
                AdditionalPhone = contactAdditional?.AdditionalPhoneNumber,
                LastEntryDate = this._tokenRepository.GetLastUserLogin(user.Id)
            }
        };

        // For LDAP users the contact login is exposed as the LDAP identifier; other user types
        // leave LdapIdentifier unset.
        if (user.Type == UserType.Ldap)
        {
            result.LdapIdentifier = user.Contact.Login;
        }

        var roles = _roleService.GetAssignedByUser(user);

        // IsRemovable is worked out per role, with a flag telling whether the viewer is looking at
        // their own profile. An empty role set gives an empty list, never null.
        result.Roles = roles.FastAny()
            ? roles.Select(x =>
                new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name,
                    IsRemovable = RoleRemovableHelper.IsRemovable(currentUser, x, currentUser.Id == id),
                    Type = (int)x.Type
                }).ToList()
            : new List<CatalogValue>(0);

        var dicPositions = _userPositionsService.GetPositions(new[] { user.Id });

        // Positions from every dictionary entry are flattened into one list. Director is filled
        // only when the position has a parent user id; otherwise the director is null.
        result.Positions = dicPositions.FastAny()
            ? dicPositions.SelectMany(x => x.Value).Select(x => new UserProfilePosition
            {
                Director = x.ParentUserId == null
                    ? null
                    : new CatalogValue
                    {
                        Id = x.ParentUserId.Value,
                        Name = x.ParentUserIdName
                    },
                Position = new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Position
                }
            }).ToList()
            : new List<UserProfilePosition>(0);

        var customer = _customersService.GetById(user.CustomerId);

        // If the customer lookup returns null, Customer stays unset instead of failing the whole
        // profile.
        if (customer != null)
        {
            result.Customer = new CatalogValue
            {
                Id = customer.Id,
                Name = customer.Title,
            };
        }

        var items = _userEmailService.GetUserEmails(user, false);

        // One batched lookup fetches, for all linked addresses at once, the users that share each
        // address. The result is then indexed by address, so each short info lists the other
        // holders of that mailbox.
        if (items.FastAny())
        {
            var anotherUserEmails = _userEmailService.GetUserEmails(items.Select(x => x.Email).ToList());

            result.LinkedEmail = new List<UserEmailShortInfo>(items.Count);

            foreach (var item in items)
            {
                var itemUsers = anotherUserEmails[item.Email].ToList();

                result.LinkedEmail.Add(item.MapUserEmailShortInfo(itemUsers));
            }
        }

        // The current token is resolved first so the mapper can mark the session that makes this
        // request. A null from GetActiveTokens leaves Connections null.
        AccessToken currentConnectionToken = ConnectionModelMapper.ResolveCurrentToken(_tokenRepository, token);

        result.Connections = _tokenRepository.GetActiveTokens(id, MaxProfileConnections)
            ?.Select(x => GetConnectionModel(x, currentConnectionToken))
            .ToList();

        // A blank stored culture falls back to CultureConst.Default, so the client always gets a
        // culture.
        result.Culture = String.IsNullOrWhiteSpace(user.Culture) ? CultureConst.Default : user.Culture;

        // The avatar URL is built only when a photo exists, and it carries the viewer's API token
        // rather than the target's.
        if (user.PhotoId != null)
        {
            result.Avatar = UrlsHelper.GetAvatarUrl(user.Id, host, currentUser.ApiContext?.Token);
        }

        var metrics = _userQuotaService.GetUserMetrics(id, user.CustomerId);

        var percentage = metrics.GetUsedPercentage();

        // Used size falls back to 0 when the metrics or their Metrics part are missing. QuotaSize
        // and Quota are set only when a quota is attached, and the quota name is localized to the
        // viewer's culture.
        result.StorageData = new DataStorageData
        {
            Percentage = percentage,
            UsingQuotaSize = metrics?.Metrics?.UsedMemory ?? 0
        };

        if (metrics?.Quota != null)
        {
            result.Quota = new CatalogValue
            {
                Id = metrics.Quota.Id,
                Name = metrics.Quota.GetLocalizedName(currentUser.Culture)
            };

            result.StorageData.QuotaSize = metrics.Quota.Size;
        }

        var setting = _userSettingsService.Get(user);

        // Without stored settings, TimeZone and ShowFolderStructureOnNavigation keep the response
        // defaults. A null folder flag inside the settings becomes false.
        if (setting != null)
        {
            result.TimeZone = setting.Timezone;
            result.ShowFolderStructureOnNavigation = setting.ShowFolderStructureOnNavigation.GetValueOrDefault();
        }

        // Retention settings go through the MapToResponse overloads, which turn a null view into a
        // null response.
        result.ClearDirectorySettings = MapToResponse(_directoriesRetentionPeriodSettingsService.GetUserDirectoryRetentionPeriodSettingList(id));

        return result;
    }


    /// <inheritdoc />
    public UserProfileData Save(UpdateUserProfileData request, User currentUser)
    {
        // Both arguments are required. A request without Data is rejected as EmptyParameter before
        // any lookup runs.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        var userData = request?.Data;

        if (userData == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        var userProfileCommon = userData.Common;

        // Id > 0 means an existing user. Zero or a negative Id goes to the create path, which
        // always runs BaseValidation before AddNew.
        if (userData.Id > 0)
        {
            UpdateProfile(request, currentUser);
        }
        else
        {
            BaseValidation(request, userData, userProfileCommon, currentUser);
            AddNew(request, currentUser);
        }

        // On the create path AddNew has already written the new id into userData, so the cache
        // reset targets the newly created user.
        _userService.ResetCache(userData.Id);

        // Returns the request's own Data object with the changes made along the way: normalized
        // phone, new Id, replaced quota, and empty role and position lists.
        return userData;
    }

    /// <summary>
    ///     Создает нового пользователя
    /// </summary>
    /// <param name="request">данные пользователя для создания</param>
    /// <param name="currentUser">активный пользователь</param>
    private void AddNew(UpdateUserProfileData request, User currentUser)
    {
        // Order matters here. The quota is resolved before anything is saved, so a foreign quota
        // is swapped or rejected first. The password is then checked and the mailbox created
        // before the user record exists; the mailbox gets its UserId only after registration.
        var userData = request.Data;
        var userProfileCommon = userData.Common;
        var targetCustomerId = (int)userData.Customer.Id;
        var targetCustomerQuotaId = ResolveTargetCustomerQuota(userData, targetCustomerId, currentUser);

        var customerSetting = _customerSettingsService.Get(targetCustomerId);
        var userEmail = CheckNewUserAndTryCreateEmail(currentUser, customerSetting, userData);

        var addUserRequest = new AddAdminUserRequest
        {
            IsNewUser = userData.Id == 0,
            AlreadyCallTryFound = true,
            CustomerId = targetCustomerId,
            FirstName = userProfileCommon.FirstName,
            Surname = userProfileCommon.SurName,
            MiddleName = userProfileCommon.MiddleName,
            Email = userData.Credentials!.Email,
            Password = userData.Credentials.Password,
            Phone = userProfileCommon.Phone,
            UrlServerName = request.Host,
            BirthDate = userProfileCommon?.BirthDate,
            Address = userProfileCommon.Address,
            Gender = userProfileCommon?.Gender ?? Gender.NotSpecified,
            Login = userData.Credentials.Login,
            UserType = UserType.Native,
            UserStatus = userData.Status,
            AdditionalPhoneNumber = userProfileCommon.AdditionalPhone,
            ExternalId = userData.Credentials.Login, //global id for all integration to find user
            QuotaId = targetCustomerQuotaId,
            AdditionalEmail = userData.Credentials?.AdditionalEmail,
        };

        var result = _registrationService.AddUserByAdmin(addUserRequest);

        // The user is read back so that its ContactId and Id are available to the mailbox, role,
        // position and avatar steps below.
        var savedUser = _userService.GetByIds(new List<long> { result.Id }, false)
            .FirstOrDefault();

        if (savedUser == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Email not found");
        }

        // The mailbox was saved before the user existed; here it is bound to the new user id and
        // saved again.
        if (userEmail != null)
        {
            userEmail.UserId = savedUser.Id;
            _emailService.SaveExists(userEmail, currentUser, false);
        }

        // With no roles in the request the list is set to empty, so the returned data never
        // carries a null role list.
        if (userData.Roles.FastAny())
        {
            var roles = userData.Roles.Select(x => x.Id).ToList();
            _roleService.UpdateRoles(roles, savedUser, currentUser);
        }
        else
            userData.Roles = [];

        // Position ids and names come from the request as sent. The director is optional, and a
        // missing director gives a null parent user id.
        if (userData.Positions.FastAny())
        {
            var positions = userData.Positions.Select(x => new UserPositionItem
            {
                Id = x.Position.Id,
                Position = x.Position.Name,
                UserId = savedUser.Id,
                ParentUserId = x.Director?.Id,
            }).ToArray();
            _userPositionsService.UpdatePositions(positions, savedUser.Id);
        }
        else
            userData.Positions = [];

        // Only a positive AvatarId triggers the upload. ContactId is expected to be set on a
        // freshly registered user.
        if (userData.AvatarId != null && userData.AvatarId > 0)
        {
            UploadAvatarInternal(savedUser.ContactId!.Value, savedUser.Id, userData);
        }

        // On creation only the first linked email in the request is stored; any further entries
        // are ignored.
        var email = userData.LinkedEmail?.FirstOrDefault();

        if (email != null)
        {
            email.UserId = savedUser.Id;

            var entity = MapUserEmail(email, userData);

            _emailService.SaveExists(entity, currentUser, true);
        }

        // Writes the new id back so that Save's cache reset and the caller's response both refer
        // to the created user.
        userData.Id = result.Id;
    }

    private long? ResolveTargetCustomerQuota(UserProfileData userData, int targetCustomerId, User currentUser)
    {
        // A missing quota or an id <= 0 means no explicit quota, and null is returned. An unknown
        // id is rejected. A quota owned by the target customer is used as is.
        var requestedQuotaId = userData.Quota?.Id;

        if (requestedQuotaId == null || requestedQuotaId.Value <= 0)
        {
            return null;
        }

        var requestedQuota = _userQuotaService.Get(requestedQuotaId.Value);

        if (requestedQuota == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NotFoundQuota, Txt.NotFoundQuota);
        }

        if (requestedQuota.CustomerId == targetCustomerId)
        {
            return requestedQuota.Id;
        }

        // A quota from another customer is accepted only if it is that customer's default; any
        // other foreign quota is rejected as NoEqualsCustomers.
        if (!requestedQuota.IsDefault)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NoEqualsCustomers, Txt.NoEqualsCustomers);
        }

        // Example: requested quota 7 is the default of customer 3, and the target customer is 5
        // with default quota 12. The method returns 12 and rewrites userData.Quota to quota 12
        // with its localized name. If customer 5 has no default quota, both the return value and
        // userData.Quota become null.
        var targetCustomerDefaultQuota = _userQuotaService.GetDefault(targetCustomerId);
        userData.Quota = targetCustomerDefaultQuota == null ? null : new CatalogValue
        {
            Id = targetCustomerDefaultQuota.Id,
            Name = targetCustomerDefaultQuota.GetLocalizedName(currentUser.Culture),
        };
        _logger.LogWarning(
            "Квота из другой организации заменена квотой целевой организации до создания пользователя. " +
            "ActorUserId:{ActorUserId}; ActorCustomerId:{ActorCustomerId}; TargetCustomerId:{TargetCustomerId}; " +
            "RequestedQuotaId:{RequestedQuotaId}; RequestedQuotaCustomerId:{RequestedQuotaCustomerId}; TargetQuotaId:{TargetQuotaId}",
            currentUser.Id,
            currentUser.CustomerId,
            targetCustomerId,
            requestedQuota.Id,
            requestedQuota.CustomerId,
            targetCustomerDefaultQuota?.Id);

        return targetCustomerDefaultQuota?.Id;
    }

    private UserEmail CheckNewUserAndTryCreateEmail(
        User currentUser,
        CustomerSettingDataModel customerSettings,
        UserProfileData userData)
    {
        // Fills a missing password policy on the passed settings object itself, taking the SaaS or
        // packaged-install defaults depending on the deployment mode. Credentials are taken as
        // non-null here; BaseValidation checked them before this runs.
        customerSettings.PasswordSecurity ??= _messageSettingsService.IsSaas() ? _customerSettingsService.GetDefaultSaasSettings().PasswordSecurity : _customerSettingsService.GetDefaultPackSettings().PasswordSecurity;

        // A null IsCreateEmail flag counts as false, so no mailbox is created.
        var isCreateEmail = userData.Credentials.IsCreateEmail.GetValueOrDefault();

        var isPasswordProvided = !String.IsNullOrWhiteSpace(userData.Credentials.Password);
        var passwordSource = isPasswordProvided ? "Provided" : "AutoGenerated";
        var originalPassword = userData.Credentials.Password;

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("CheckNewUserAndTryCreateEmail isCreateEmail:{IsCreateEmail}, isPasswordProvided:{IsPasswordProvided}", isCreateEmail, isPasswordProvided);
        }

        // Used only for diagnostics in the logs. It is true for an empty password or one with no
        // leading or trailing whitespace; for example " abc" gives false.
        var passwordMatchesTrimmed = String.IsNullOrEmpty(originalPassword) ||
            String.Equals(originalPassword, originalPassword.Trim(), StringComparison.Ordinal);

        // A blank or whitespace-only password is replaced by a generated one. The mailbox-oriented
        // generator is used when a mailbox will be created, and the plain generator otherwise.
        if (!isPasswordProvided)
        {
            userData.Credentials.Password = isCreateEmail ? PasswordHelper.GenerateEmailPassword(customerSettings.PasswordSecurity) : PasswordHelper.GeneratePassword(customerSettings.PasswordSecurity);
        }

        // Validation runs in two stages. When a mailbox is created on an explicit server, that
        // server's own check runs first. If it fails, its minimal report (FailedRule None, no
        // character flags) is what gets logged and rejected. If it passes or does not apply, the
        // customer policy check runs and its report replaces it, so the password must satisfy
        // both.
        var passwordValidation = isCreateEmail && userData.Credentials.EmailServerId != null
            ? ValidateEmailPassword(userData.Credentials)
            : null;

        if (passwordValidation == null || passwordValidation.IsValid)
        {
            passwordValidation = PasswordHelper.ValidatePasswordWithReport(userData.Credentials.Password, customerSettings.PasswordSecurity);
        }

        // The warning records only the length, the character-class flags and the context ids,
        // never the password text, and then rejects the request with InvalidPassword.
        if (!passwordValidation.IsValid)
        {
            _logger.LogWarning(
                "Пароль пользователя не прошел валидацию. Rule:{Rule}; Source:{PasswordSource}; Length:{PasswordLength}; " +
        "HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; HasSpecial:{HasSpecial}; HasWhitespace:{HasWhitespace}; HasControl:{HasControl}; HasForbiddenSpecial:{HasForbiddenSpecial}; HasUnsupported:{HasUnsupported}; HasCyrillic:{HasCyrillic}; PasswordMatchesTrimmed:{PasswordMatchesTrimmed}; " +
                "IsCreateEmail:{IsCreateEmail}; CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}",
                passwordValidation.FailedRule,
                passwordSource,
                passwordValidation.Length,
                passwordValidation.HasUpper,
                passwordValidation.HasLower,
                passwordValidation.HasDigit,
                passwordValidation.HasSpecial,
                passwordValidation.HasWhitespace,
                passwordValidation.HasControlCharacter,
                passwordValidation.HasForbiddenSpecialCharacter,
                passwordValidation.HasUnsupportedCharacter,
                passwordValidation.HasCyrillic,
                passwordMatchesTrimmed,
                isCreateEmail,
                currentUser?.Id,
                userData.Customer?.Id,
                userData.Credentials?.Login);

            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.InvalidPassword, Txt.InvalidPassword);
        }

        // Debug-level summary of a password that passed validation; the flags come from whichever
        // report ran last.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "Пароль пользователя прошел валидацию. Source:{PasswordSource}; Length:{PasswordLength}; " +
                "HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; HasSpecial:{HasSpecial}; HasWhitespace:{HasWhitespace}; HasControl:{HasControl}; HasForbiddenSpecial:{HasForbiddenSpecial}; HasUnsupported:{HasUnsupported}; " +
                "PasswordMatchesTrimmed:{PasswordMatchesTrimmed}; IsCreateEmail:{IsCreateEmail}; CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}",
                passwordSource,
                passwordValidation.Length,
                passwordValidation.HasUpper,
                passwordValidation.HasLower,
                passwordValidation.HasDigit,
                passwordValidation.HasSpecial,
                passwordValidation.HasWhitespace,
                passwordValidation.HasControlCharacter,
                passwordValidation.HasForbiddenSpecialCharacter,
                passwordValidation.HasUnsupportedCharacter,
                passwordMatchesTrimmed,
                isCreateEmail,
                currentUser?.Id,
                userData.Customer?.Id,
                userData.Credentials?.Login);
        }

        UserEmail userEmail = null;

        if (isCreateEmail)
        {
            // With no explicit server id, the server is the first one found for the email's domain
            // within the target customer. Otherwise it is loaded directly by id. Either way the
            // server must exist and have its integration set up.
            var server = userData.Credentials.EmailServerId == null
                ? _emailService.FindServerByDomain(userData.Credentials.Email, (int)userData.Customer.Id).FirstOrDefault()
                : _emailServerRepository.Get(userData.Credentials.EmailServerId.Value);

            if (server == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NotFoundEmailServer, Txt.NotFoundEmailServer);
            }

            if (!_emailServerIntegrationService.HasIntegrationSetup(server))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.SetupEmailSshIntegration, "SetupEmailSshIntegration");
            }

            var newEmail = new UserEmail
            {
                Login = userData.Credentials.Login,
                EmailServer = server,
                Email = userData.Credentials.Email,
                Password = userData.Credentials.Password
            };

            if (_logger.IsEnabled(LogLevel.Debug))
            {
                // Debug-level trace before the mailbox is created. Like the warnings above, it
                // logs only password length and character flags.
                _logger.LogDebug(
                    "Подготовка к созданию почтового ящика для нового пользователя. CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}; " +
                    "EmailServerId:{EmailServerId}; PasswordLength:{PasswordLength}; HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; HasSpecial:{HasSpecial}; HasWhitespace:{HasWhitespace}; HasForbiddenSpecial:{HasForbiddenSpecial}",
                    currentUser?.Id,
                    userData.Customer?.Id,
                    userData.Credentials?.Login,
                    server.Id,
                    passwordValidation.Length,
                    passwordValidation.HasUpper,
                    passwordValidation.HasLower,
                    passwordValidation.HasDigit,
                    passwordValidation.HasSpecial,
                    passwordValidation.HasWhitespace,
                    passwordValidation.HasForbiddenSpecialCharacter);
            }

            // NotExists is reported as a missing domain, and Exists as an already-taken address.
            // Any other status lets creation go ahead.
            var checkEmailResult = _emailServerIntegrationService.CheckEmailExists(newEmail);
            if (checkEmailResult == EmailExistsStatus.NotExists)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmailDomainNotExist);
            }

            if (checkEmailResult == EmailExistsStatus.Exists)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmailExist);
            }

            // ApiExceptions from the save pass through unchanged. Any other failure is logged and
            // turned into CantCreateEmail, so callers only ever see API errors. SkipExists is set
            // because existence was already checked just above.
            try
            {
                userEmail = _emailService.Save(new SaveEmailRequest
                {
                    Email = newEmail,
                    User = currentUser,
                    IsLink = false,
                    SkipExists = true
                });
            }
            catch (ApiException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Can't create email by create user, {ExMessage}", e.Message);
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.CantCreateEmail, Txt.CantCreateEmail);
            }
        }

        // Null when no mailbox was requested; AddNew then skips binding the mailbox to the user.
        return userEmail;
    }

    private PasswordValidationReport ValidateEmailPassword(UserProfileCredentials data)
    {
        // Wraps the server's boolean check in a report so it can flow through the same validation
        // path. Only called when EmailServerId has a value, which makes the cast valid. FailedRule
        // stays None even when the check fails.
        return new PasswordValidationReport
        {
            IsValid = _emailService.ValidateEmailPassword((long)data.EmailServerId, data.Password),
            FailedRule = PasswordValidationFailedRule.None,
        };
    }

    /// <summary>
    ///     Обновление данных пользователя
    /// </summary>
    /// <param name="request">данные пользователя для обновления</param>
    /// <param name="currentUser">активный пользователь</param>
    private void UpdateProfile(UpdateUserProfileData request, User currentUser)
    {
        var userData = request.Data;
        var userProfileCommon = userData.Common;

        // A missing user is rejected. LDAP users cannot have their Common or Credentials sections
        // edited here. Every other section, and every non-LDAP user, goes on to the access check:
        // self, or scope access to the user's customer.
        var user = _userService.GetByIds(new List<long> { userData.Id }, true)
            .FirstOrDefault();

        if (user == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.UserIsNotExists, Txt.UserIsNotExists);

        if (user.Type == UserType.Ldap)
        {
            if (request.Type is UserProfileDataType.Common or UserProfileDataType.Credentials)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);
            }
        }

        if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);

        var credentials = userData.Credentials;

        // Each request changes exactly one section. A type with no case changes nothing but is
        // still audited, and it still clears the settings cache entry.
        switch (request.Type)
        {
            case UserProfileDataType.Positions:
                HandlePositionsUpdate(userData, user);

                break;
            case UserProfileDataType.Credentials:
                HandleCredentialsUpdate(credentials, user);

                break;
            case UserProfileDataType.CredentialEmail:
                HandleCredentialEmailUpdate(credentials, user, currentUser);

                break;
            case UserProfileDataType.Roles:
                HandleRolesUpdate(userData, user, currentUser);

                break;
            case UserProfileDataType.Customer:
                HandleCustomerUpdate(userData, user, currentUser);

                break;
            case UserProfileDataType.Common:
                HandleCommonUpdate(request, userProfileCommon, user);

                break;
            case UserProfileDataType.Quota:
                HandleQuotaUpdate(userData, currentUser);

                break;
            case UserProfileDataType.Status:
                HandleStatusUpdate(userData, user, currentUser);

                break;
            case UserProfileDataType.Email:
                HandleLinkedEmailsUpdate(userData, user, currentUser);

                break;
            case UserProfileDataType.AdditionalEmail:
                HandleAdditionalEmailUpdate(credentials, user);

                break;
            case UserProfileDataType.Timezone:
                HandleTimezoneUpdate(request, user);

                break;
            case UserProfileDataType.Culture:
                HandleCultureUpdate(request, user, currentUser);

                break;
            case UserProfileDataType.Disk:
                HandleDiskSettingsUpdate(request, user);

                break;
            case UserProfileDataType.ClearDirectoriesSettings:
                HandleClearDirectoriesSettingsUpdate(request, userData);

                break;
        }

        // Status changes are audited by HandleStatusUpdate through LogStatusChange, so they are
        // skipped here to avoid a second audit record.
        if (request.Type != UserProfileDataType.Status)
        {
            _userAdminAuditService.LogProfileUpdate(currentUser, user, request.Type.ToString());
        }

        // Runs only after the handler returns normally, so a rejected update leaves the cached
        // device settings in place.
        _settingsCache[user.Id.ToString()] = null;
    }

    private void HandlePositionsUpdate(UserProfileData userData, User user)
    {
        // A request without positions yields an empty array, so UpdatePositions always receives a
        // set, possibly an empty one.
        var positions =
            userData.Positions?.Select(x => new UserPositionItem
            {
                Id = x.Position.Id,
                Position = x.Position.Name,
                UserId = user.Id,
                ParentUserId = x.Director?.Id,
            }).ToArray() ?? [];

        _userPositionsService.UpdatePositions(positions, user.Id);
    }

    private void HandleCredentialsUpdate(UserProfileCredentials credentials, User user)
    {
        // Login changes are refused on SaaS deployments. Outside SaaS, a credentials object and a
        // non-blank login are required.
        if (_messageSettingsService.IsSaas())
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NoPackInstance, Txt.NoPackInstance);
        }

        if (credentials == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);
        }

        if (string.IsNullOrWhiteSpace(credentials.Login))
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyOrWhiteSpaceLogin, Txt.EmptyOrWhiteSpaceLogin);
        }

        // Another user holding the login is a Conflict. Finding the same user is allowed, so
        // resubmitting the current login passes.
        var result = _userService.Get(credentials.Login);

        if (result != null && result.Id != user.Id)
        {
            throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsLogin, Txt.UserAlreadyExistsLogin + credentials.Login);
        }

        // The comparison ignores case, so changing only the letter case (for example Ivan to ivan)
        // neither updates the user nor publishes a message.
        if (!string.Equals(credentials.Login, user.Login, StringComparison.InvariantCultureIgnoreCase))
        {
            // The old email is captured before the update so that the published message carries
            // both values.
            var oldEmail = user.Email;

            user.Login = credentials.Login;

            _userService.Update(user);

            // Falls back in order: the stored email, then the new login if it is a valid address,
            // then login + "@" + the "domain" setting. For example, login ivanov with domain
            // setting d gives ivanov@d.
            var effectiveEmail = user.Email;
            if (string.IsNullOrWhiteSpace(effectiveEmail))
            {
                effectiveEmail = StringHelper.IsValidEmail(credentials.Login)
                    ? credentials.Login
                    : user.Login + "@" + _messageSettingsService.GetByKey("domain");
            }

            var message = new PagesUserProfileChangedMessage
            {
                UserId = user.Id,
                OldEmail = oldEmail,
                NewEmail = effectiveEmail,
                ChangedAtUtc = DateTime.UtcNow,
                CustomerId = user.CustomerId,
            };

            // A failed publish is only logged as a warning. The login change has already been
            // saved and is not rolled back.
            try
            {
                _bus.Publish(message);
            }
            catch (Exception queueException)
            {
                _logger.LogWarning(queueException, "Не удалось отправить событие синхронизации профиля pages для пользователя {UserId}", user.Id);
            }
        }
    }

    private void HandleCredentialEmailUpdate(UserProfileCredentials credentials, User user, User currentUser)
    {
        // Outside SaaS, an empty email is refused only for non-admin actors, so an admin may clear
        // an address. On SaaS an email is always required. Any non-blank value must parse as an
        // email.
        if (credentials == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        if (!_messageSettingsService.IsSaas())
        {
            //If the administrator has an empty email address, an error will occur.
            //Error with saving smtp settings for administrator #39947
            if (!currentUser.IsAdmin() && String.IsNullOrWhiteSpace(credentials.Email))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.InputEmptyEmail, "InputEmptyEmail ");
            }
        }

        if (_messageSettingsService.IsSaas() && String.IsNullOrWhiteSpace(credentials.Email))
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.InputEmptyEmail, "InputEmptyEmail ");
        }

        if (!String.IsNullOrWhiteSpace(credentials.Email) && credentials.Email.ParseEmail() == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.InvalidEmail, "InvalidEmail");
        }

        // Actors without scope access to the user's customer can change the email only if that
        // customer has SMTP notification settings configured.
        if (!_customerScopeAccessService.HasAccess(currentUser, user.CustomerId) && !_customerSettingsService.HasSettingsSmtpNotifying(user.CustomerId))
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NotConfiguredCustomersEmail, Txt.NotConfiguredCustomersEmail);
        }

        // Uniqueness is checked only for a non-blank address, and matching the edited user itself
        // is allowed.
        if (!String.IsNullOrWhiteSpace(credentials.Email))
        {
            var result = _userService.TryFound(credentials.Email);

            if (result != null && result.Id != user.Id)
            {
                throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsEmail, Txt.UserAlreadyExistsEmail + credentials?.Email);
            }
        }

        // The change is delegated only when the address really differs, ignoring case. IsAdmin
        // passes the actor's scope access on to the email-change flow.
        if (!string.Equals(user.Email, credentials.Email, StringComparison.InvariantCultureIgnoreCase))
        {
            _userManager.ChangeEmail(new ChangeEmailEntity
            {
                UserId = user.Id,
                NewEmail = credentials.Email,
                OldEmail = user.Email,
                CheckConfirmRequests = true,
                IsAdmin = _customerScopeAccessService.HasAccess(currentUser, user.CustomerId)
            });
        }
    }

    private void HandleRolesUpdate(UserProfileData userData, User user, User currentUser)
    {
        // A null role list is sent as an empty list rather than null.
        _roleService.UpdateRoles(userData.Roles?.Select(x => x.Id)?.ToList() ?? new List<long>(0), user, currentUser);
    }

    private void HandleCustomerUpdate(UserProfileData userData, User user, User currentUser)
    {
        if (userData.Customer == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        // Only a super admin may move another super admin. Scope access is then required to both
        // the current and the target customer.
        if (user.IsSuperAdmin() && !currentUser.IsSuperAdmin())
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);

        if (!_customerScopeAccessService.HasAccess(currentUser, user.CustomerId) || !_customerScopeAccessService.HasAccess(currentUser, (int)userData.Customer.Id))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);

        // After the move, the user's root-directory cache entries and the whole directory cache
        // are dropped, because cached directory data may reflect the old customer.
        _userService.ChangeCustomer(user, (int)userData.Customer.Id);
        _directoryService.ResetRootDirectoriesCache([user.Id]);
        _directoryCache.Clear();
    }

    private void HandleCommonUpdate(UpdateUserProfileData request, UserProfileCommon userProfileCommon, User user)
    {
        // Names are checked against the allowed-character pattern before anything else in this
        // section.
        if (userProfileCommon == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        ValidateUserNames(userProfileCommon);

        // The phone is normalized and checked for duplicates only when it is non-empty and differs
        // from the stored value. The comparison uses the raw input, so a reformatted version of
        // the same number is normalized and rechecked. An unparsable phone becomes null.
        if (!string.IsNullOrEmpty(userProfileCommon.Phone) && userProfileCommon.Phone != user.Contact?.PhoneNumber)
        {
            userProfileCommon.Phone = userProfileCommon.Phone.ParsePhone()?.NormalizePhone();

            var result = _userService.TryFound(userProfileCommon.Phone);

            if (result != null && result.Id != user.Id)
            {
                throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsPhone, Txt.UserAlreadyExistsPhone + userProfileCommon.Phone);
            }
        }

        // Only the name fields are passed through XSS sanitizing. Login, Email, Status, CustomerId
        // and ExternalId are copied from the stored user, so this section cannot change them.
        var updateProfile = new UpdateProfileData
        {
            NewProfile = new UpdateProfileRequest
            {
                BirthDate = userProfileCommon.BirthDate,
                Address = userProfileCommon.Address,
                PhoneNumber = userProfileCommon.Phone,
                Gender = userProfileCommon.Gender,
                FirstName = _xssProtectionService.Sanitize(userProfileCommon.FirstName),
                Surname = _xssProtectionService.Sanitize(userProfileCommon.SurName),
                MiddleName = _xssProtectionService.Sanitize(userProfileCommon.MiddleName),
                AdditionalPhoneNumber = userProfileCommon.AdditionalPhone,
                Login = user.Login,
                Email = user.Email,
                Status = user.Status,
                CustomerId = user.CustomerId,
                ExternalId = user.Contact.ExternalId,
            },
            User = user,
            UrlServerName = request.Host,
            IsCheckPassword = true
        };

        _userManager.UpdateProfile(updateProfile);
    }

    private void HandleQuotaUpdate(UserProfileData userData, User currentUser)
    {
        // A positive quota id sets the profile's quota relation, and anything else removes it.
        // userData.Id equals the loaded user's id because UpdateProfile looked the user up by it.
        if ((userData.Quota?.Id ?? 0) > 0)
        {
            _quotaRelationsService.Update(EntityTypes.Profile, userData.Id, userData.Quota.Id, currentUser);
        }
        else
        {
            _quotaRelationsService.Delete(EntityTypes.Profile, userData.Id, currentUser);
        }
    }

    private void HandleStatusUpdate(UserProfileData userData, User user, User currentUser)
    {
        // Changes the status first and then records the audit entry, which replaces the generic
        // profile-update audit in UpdateProfile.
        _userService.ChangeStatus(userData.Id, userData.Status);
        _userAdminAuditService.LogStatusChange(currentUser, [user], userData.Status);
    }

    private void HandleLinkedEmailsUpdate(UserProfileData userData, User user, User currentUser)
    {
        // Syncs stored linked emails with the request. Stored ids missing from the request's
        // positive ids are deleted, entries with Id 0 are created, and positive ids that already
        // exist are kept without changing their fields. Example: stored {4, 9} and request [{Id
        // 9}, {Id 0, x}] delete 4, keep 9 and create x. Negative ids are neither kept nor created.
        var linkedEmails = _userEmailService.GetUserEmails(user, false).Select(x => x.Id);
        var newEmailsIds = userData.LinkedEmail?.Where(x => x.Id > 0).Select(x => x.Id).ToList() ?? new List<long>(0);
        var newEmails = (userData.LinkedEmail?.Where(x => x.Id == 0).ToList() ?? new List<UserEmailShortInfo>(0))!;

        var deleteEmailsIds = linkedEmails.Where(x => !newEmailsIds.Contains(x)).ToList();
        if (deleteEmailsIds.FastAny())
        {
            foreach (long emailId in deleteEmailsIds)
            {
                _userEmailService.DeleteUserEmail(emailId, currentUser);
            }
        }

        if (newEmails.FastAny())
        {
            foreach (var item in newEmails)
            {
                item.UserId = userData.Id;

                var userEmail = MapUserEmail(item, userData);

                _emailService.SaveExists(userEmail, currentUser, true);
            }
        }
    }

    private void HandleAdditionalEmailUpdate(UserProfileCredentials credentials, User user)
    {
        // The additional email is passed on as sent, so a null value inside the credentials object
        // is allowed through.
        if (credentials == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        _userManager.ChangeAdditionalEmail(credentials.AdditionalEmail, user);
    }

    private void HandleTimezoneUpdate(UpdateUserProfileData request, User user)
    {
        // A null timezone is rejected; otherwise the value is written into the stored user
        // settings.
        if (request?.Data?.TimeZone == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        SetUserTimeZone(request.Data.TimeZone, user);
    }

    private void HandleCultureUpdate(UpdateUserProfileData request, User user, User currentUser)
    {
        if (string.IsNullOrWhiteSpace(request?.Data?.Culture))
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        // When users edit their own culture, the in-memory actor is updated too, so the rest of
        // this request already uses the new culture. The user cache is cleared so later reads see
        // it as well.
        var culture = request.Data.Culture;
        _userService.UpdateCulture(culture, user.Id);

        if (currentUser.Id == user.Id)
            currentUser.Culture = culture;
        _userCacheService.Clear(user.Id);
    }

    private void HandleDiskSettingsUpdate(UpdateUserProfileData request, User user)
    {
        // The null check for the flag lives in SetUserDiskSettings.
        SetUserDiskSettings(request.Data.ShowFolderStructureOnNavigation, user);
    }

    private void HandleClearDirectoriesSettingsUpdate(UpdateUserProfileData request, UserProfileData userData)
    {
        // The settings must be present; they are converted to a request model and upserted for the
        // profile's user id.
        if (request.Data.ClearDirectorySettings == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, "ClearDirectorySettings param is empty");

        _directoriesRetentionPeriodSettingsService.UpsertUserDirectoryRetentionPeriodSetting(userData.Id, UserClearDirectorySettingsResponse.ToRequest(request.Data.ClearDirectorySettings));
    }

    /// <summary>
    ///     Наполняет необходимыми полями  UserEmail для сохранения
    /// </summary>
    /// <param name="item">поля которые нужно сохранить</param>
    /// <param name="userData"></param>
    /// <returns>модель для сохранения в базе _</returns>
    private static UserEmail MapUserEmail(UserEmailShortInfo item, UserProfileData userData)
    {
        // The EmailServer carries only the id taken from item, so item.EmailServer must not be
        // null. The owner id comes from userData.Id, not from item.UserId.
        return new UserEmail
        {
            Email = item.Email,
            Login = item.Login,
            Password = item.Password,
            UserId = userData.Id,
            EmailServer = new EmailServer
            {
                Id = item.EmailServer.Id,
            }
        };
    }

    /// <summary>
    ///     Меняет временную зону у юзера
    /// </summary>
    /// <param name="timezone">временная зона для юзера</param>
    /// <param name="user">юзер для которого меняем</param>
    private void SetUserTimeZone(UserTimezone timezone, User user)
    {
        // Read-modify-write of the whole settings object, so other settings are kept. It relies on
        // Get returning an existing settings object.
        var settings = _userSettingsService.Get(user);

        settings.Timezone = timezone;

        _userSettingsService.Save(user, settings);
    }

    /// <summary>
    ///     Меняет папки в файлах по пользователям
    /// </summary>
    /// <param name="showFolderStructureOnNavigation"></param>
    /// <param name="user">юзер для которого меняем</param>
    private void SetUserDiskSettings(bool? showFolderStructureOnNavigation, User user)
    {
        // A null flag is rejected; the rest mirrors SetUserTimeZone and replaces only this one
        // setting.
        if (showFolderStructureOnNavigation == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        var settings = _userSettingsService.Get(user);

        settings.ShowFolderStructureOnNavigation = showFolderStructureOnNavigation.Value;

        _userSettingsService.Save(user, settings);
    }


    /// <summary>
    ///     Валидация полей;
    /// </summary>
    /// <param name="userData"></param>
    /// <param name="request">сама модель</param>
    /// <param name="userProfileCommon"></param>
    /// <param name="currentUser">активный пользователь</param>
    private void BaseValidation(UpdateUserProfileData request, UserProfileData userData, UserProfileCommon userProfileCommon, User currentUser)
    {
        // The checks run in this order: names, customer id > 0, scope access, customer exists,
        // email format, credentials present, login/email uniqueness, phone uniqueness. The cheaper
        // and permission checks come before lookups across all users.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("BaseValidation, User:{Id}", currentUser.Id);
        }

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);
        }

        ValidateUserNames(userProfileCommon);

        if ((userData.Customer?.Id ?? 0) <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.SelectCustomer, Txt.SelectCustomer);
        }

        var customerId = (int)userData.Customer.Id;
        if (!_customerScopeAccessService.HasAccess(currentUser, customerId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, Txt.NoRights);
        }

        if (_customersService.GetById(customerId) == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.CustomerIsNotExists, Txt.CustomerIsNotExists);
        }

        if (!String.IsNullOrEmpty(userData.Credentials?.Email) && userData.Credentials.Email.ParseEmail() == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.InvalidEmail, "InvalidEmail");
        }

        if (userData?.Credentials == null)
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);

        // One lookup covers both login and email. If the found user's login equals the requested
        // login exactly, it is a login conflict; otherwise the match must have come from the
        // email.
        var result = _userService.TryFound(userData.Credentials.Login, userData.Credentials.Email);

        if (result != null)
        {
            if (result.Login == userData.Credentials.Login)
            {
                throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsLogin, Txt.UserAlreadyExistsLogin + userData.Credentials?.Login);
            }

            throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsEmail, Txt.UserAlreadyExistsEmail + userData.Credentials?.Email);
        }

        // The phone is normalized in place, so AddNew registers the normalized number. An
        // unparsable phone becomes null and is then looked up as null.
        if (!String.IsNullOrEmpty(userProfileCommon.Phone))
        {
            userProfileCommon.Phone = userProfileCommon.Phone.ParsePhone()?.NormalizePhone();

            result = _userService.TryFound(userProfileCommon.Phone);

            if (result != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, ApiError.UserAlreadyExistsEmail, Txt.UserAlreadyExistsPhone + userProfileCommon?.Phone);
            }
        }
    }

    private static void ValidateUserNames(UserProfileCommon userProfileCommon)
    {
        // A null common block is treated as a missing parameter. Each of the three names must be
        // empty or match UserNameRegex; one bad name rejects all three.
        if (userProfileCommon == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, Txt.EmptyParameter);
        }

        if (IsValidUserName(userProfileCommon.FirstName)
            && IsValidUserName(userProfileCommon.SurName)
            && IsValidUserName(userProfileCommon.MiddleName))
        {
            return;
        }

        throw new ApiException(
            ApiStatusCode.BadRequest,
            ErrorCode.NameContainsInvalidCharacters,
            "Фамилия, имя и отчество могут содержать только буквы, пробел, дефис и апостроф.");
    }

    private static bool IsValidUserName(string value)
    {
        // Null or empty names count as valid, so every name part is optional. For example
        // "Anne-Marie O'Neil" passes and "John2" fails.
        return string.IsNullOrEmpty(value) || UserNameRegex.IsMatch(value);
    }

    private void UploadAvatarInternal(long contactId, long userId, UserProfileData userData)
    {
        // Reads the uploaded temporary file's metadata and its stream from the default external
        // storage, blocking on the async factory.
        if (userData.AvatarId == null)
        {
            return;
        }

        var fileSourse = _fileRepository.Get(userData.AvatarId.Value);
        var service = _externalStorageFactory.GetDefaultAsync().Result;

        var avatarStream = service.GetStream(new PersistStorageRequest
        {
            ExternalId = fileSourse.ExternalId,
            StorageName = FileStorageConsts.DocDefault
        });

        // If the stream is missing, the method logs and returns before the try block, so the
        // temporary file is not deleted on this path.
        if (avatarStream == null)
        {
            _logger.LogWarning("Stream found FileStorageId:{FileExternalId};", fileSourse.ExternalId);
            return;
        }

        _logger.LogWarning("Stream found FileStorageId:{FileExternalId};Length:{StreamLength};", fileSourse.ExternalId, avatarStream.Length);

        // The same image is registered under two entities: the contact id as a user avatar and the
        // user id as an admin-user avatar.
        var list = new List<PersistAvatarEntity>();
        var userAvatar = new PersistAvatarEntity { Id = contactId, Type = AvatarType.User };
        list.Add(userAvatar);
        list.Add(new PersistAvatarEntity { Id = userId, Type = AvatarType.AdminUser });

        var message = new PersistAvatarImageMessage
        {
            Entities = list,
            FileName = WebUtility.HtmlDecode(fileSourse.Name),
            MimeType = fileSourse.MimeType,
            CurrentUserId = userId,
            ContentLength = fileSourse.Size,
        };

        try
        {
            // The position is rewound before sniffing the content type and again before saving,
            // because sniffing reads from the stream.
            avatarStream.Position = 0;

            var streamType = FileMimeType.GetContentType(avatarStream)
                .ToLowerInvariantLocal();

            var mimeTypesValid = false;

            // The type is decided from the file content, not from the declared MIME type. Only
            // JPEG, PNG and BMP are accepted; anything else is logged and skipped.
            if (streamType == FileMimeType.JPEG ||
                streamType == FileMimeType.PNG || streamType == FileMimeType.BMP)
            {
                mimeTypesValid = true;
            }

            if (!mimeTypesValid)
            {
                _logger.LogError("Incorrect avatar MimeType: {MimeType} for user {UserId} ", streamType, userId);
                return;
            }

            avatarStream.Position = 0;
            // The image is stored first and its storage id placed on the message, then the message
            // is published. A null ExtId is sent as an empty string.
            message.FileStorageId = service.Save(new PersistStorageRequest { ExternalId = userAvatar.ExtId ?? "", Stream = avatarStream });

            _bus.Publish(message);

            _logger.LogWarning("Publish to save avatar FileStorageId:{FileStorageId};ExternalId:{ContactEntityExtId};",
                message.FileStorageId,
                userAvatar.ExtId);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Upload avatar error,{ExMessage}", e.Message);
        }
        finally
        {
            // Once the try block is entered, the temporary file record and its stored object are
            // always removed, whether the image was saved, rejected or failed.
            _fileRepository.Delete(userData.AvatarId.Value);
            service.Delete(new PersistStorageRequest { ExternalId = fileSourse.ExternalId });
        }
    }

    private static ConnectionModel GetConnectionModel(AccessToken token, AccessToken currentToken)
    {
        // Passes the current token along so the mapper can mark which connection belongs to the
        // caller.
        return ConnectionModelMapper.Map(token, currentToken);
    }

    private static UserClearDirectorySettingsResponse MapToResponse(Storage.Server.Services.Settings.Entities.UserSetting.UserClearDirectorySettingsView view)
    {
        // A null view maps to null, and a null list of selected directories stays null. Each entry
        // goes through the overload below.
        if (view == null)
        {
            return null;
        }

        return new UserClearDirectorySettingsResponse
        {
            ClearTrashSettings = MapToResponse(view.ClearTrashSettings),
            CleanSelectedDirectoriesSettings = view.CleanSelectedDirectoriesSettings?
                .Select(MapToResponse)
                .ToList()
        };
    }

    private static DirectoryRetentionPeriodSettingResponse MapToResponse(DirectoryRetentionPeriodSettingView view)
    {
        // A null entry maps to null. A non-null view is expected to carry its Setting;
        // OverlappingSettings is copied through as is.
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

    /// <summary>
    /// Matches the whole string, from \A to \z: zero or more letters of any script, space,
    /// apostrophe, hyphen or typographic apostrophe. Compiled once, shared by all calls, and
    /// culture-invariant so results do not depend on the server's locale.
    /// </summary>
    private static readonly Regex UserNameRegex = new(
        @"\A[\p{L} '\-’]*\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
