/*
 * Reads, creates and updates user profiles for an administrative API. GetProfile gathers one
 * UserProfileData from many services: contact JSON, roles, positions, customer, linked mailboxes,
 * active tokens, quota metrics, user settings and directory retention settings. Save picks its
 * path from the submitted Id. A positive Id goes to UpdateProfile, which checks access and
 * dispatches on the request Type to exactly one Handle* method. Any other Id runs BaseValidation
 * and then AddNew, which resolves the quota, checks or generates the password, may create a
 * mailbox, registers the user and then attaches roles, positions, avatar and the linked email.
 * Both paths end by resetting the user cache, and every update also clears the shared
 * device-settings cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection.Emit;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.iCalendar.CalDav.Server.Services.Security;
using FileStorage.Contracts.Rest.Impl.DTO;
using FileStorage.Contracts.Rest.Impl.DTO.ApiData;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Novell.Directory.Ldap;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Helpers;
using Storage.Server.Controllers.Models;
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Models.V2.UserProfile;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Settings.Entities.UserSetting;
using Storage.Server.Common.Extensions;
using ExportData = Storage.Server.Common.Helpers.ExportData;

namespace Storage.Server.Controllers.Services.Impl
{
	/// <summary>
	/// Holds no per-call state: every field is a collaborator set once in the constructor, and the
	/// two caches are the only shared state this class clears itself.
	/// </summary>
	public sealed class UserProfileService : IUserProfileService
	{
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
		/// Device settings cache keyed by string. UpdateProfile clears it completely after every
		/// update, whatever section changed, instead of removing a single key.
		/// </summary>
		private readonly ICache<string, DeviceSettingsResponse> _settingsCache;
		/// <summary>
		/// Directory list cache. Only HandleCustomerUpdate clears it, together with that user's
		/// root-directory cache in the directory service.
		/// </summary>
		private readonly ICache<string, List<DocumentDirectoryDataModel>> _directoryCache;
		/// <summary>
		/// Gate for acting on another user: GetProfile and UpdateProfile skip it when the actor is
		/// the target user and otherwise require HasAccess for the target's customer.
		/// </summary>
		private readonly ICustomerScopeAccessService _customerScopeAccessService;
		private readonly IDirectoriesRetentionPeriodSettingsService _directoriesRetentionPeriodSettingsService;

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
			ICache<string, DeviceSettingsResponse> settingsCache,
			ICache<string, List<DocumentDirectoryDataModel>> directoryCache,
			IUserEmailService userEmailService,
			ICustomerScopeAccessService customerScopeAccessService,
			IEmailServerRepository emailServerRepository,
			IDirectoriesRetentionPeriodSettingsService directoriesRetentionPeriodSettingsService)
		{
			_tokenRepository = tokenRepository;
			_registrationService = registrationService;
			// The logger is built from the factory with this class as its category, so only the
			// factory is injected.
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
			_directoriesRetentionPeriodSettingsService = directoriesRetentionPeriodSettingsService;
		}

		#region GetProfile

		/// <summary>
		/// Получить профиль
		/// </summary>
		/// <param name="id">Идентификатор получаемого пользователя</param>
		/// <param name="currentUser">Текущий пользователь / получаемый пользователь</param>
		/// <param name="host">Передавать можно только из контроллера </param>
		/// <param name="token">Текущий токен</param>
		/// <returns></returns>
		public UserProfileData GetProfile(
			long id,
			User currentUser,
			string host,
			AccessToken token)
		{
			// currentUser is required because it drives the access check, role removability,
			// avatar URL token and quota name localisation below.
			ArgumentNullException.ThrowIfNull(currentUser);

			// Looks up a one-element id list and takes the first hit; an unknown id gives null.
			var user = _userService.GetByIds([id], true).FirstOrDefault();

			// A user marked deleted gets the same BadRequest as a missing one, so callers cannot
			// tell the two cases apart.
			if (user is null || user.Status == UserStatus.Delete)
			{
				throw new ApiException(ApiStatusCode.BadRequest, message: "The user doesn't exist");
			}

			// Viewing one's own profile is always allowed. Viewing another user's profile needs
			// scope access to that user's customer, and a refusal is reported as NotAcceptable
			// with RightAccessDenied.
			if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
					"NoRights");
			}

			ContactAdditional userInfo = null;

			// The contact's Json text holds the extra email and phone. When it is null or empty,
			// userInfo stays null and AdditionalEmail and AdditionalPhone come out null through
			// the ?. accesses below.
			if (!string.IsNullOrEmpty(user.Contact?.Json))
			{
				userInfo = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);
			}

			// Id echoes the requested id. The reset-password link is built per user by the notify
			// service, and LastEntryDate comes from the token repository, not from the user
			// record.
			var outMessage = new UserProfileData()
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
					AdditionalEmail = userInfo?.AdditionalEmail,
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
					AdditionalPhone = userInfo?.AdditionalPhoneNumber,
					LastEntryDate = _tokenRepository.GetLastUserLogin(user.Id),
				}
			};

			// Only LDAP users get an identifier, and it is read from the contact's login, not from
			// the user's own Login.
			if (user.Type == UserType.Ldap)
			{
				outMessage.LdapIdentifier = user.Contact.Login;
			}

			var roles = _roleService.GetAssignedByUser(user);
			// Each role is removable or not depending on the viewer, the role and whether viewers
			// are looking at their own profile. An empty role result becomes an empty list, never
			// null.
			outMessage.Roles = roles.FastAny()
				? roles.Select(x =>
				{
					return new CatalogValue()
					{
						Id = x.Id,
						Name = x.Name,
						IsRemovable = RoleRemovableHelper.IsRemovable(currentUser, x, currentUser.Id == id),
						Type = (int)x.Type
					};
				}).ToList()
				: new List<CatalogValue>(0);

			// GetPositions answers per user, and SelectMany flattens every value list. A position
			// without ParentUserId gets a null Director, so the director is optional per position.
			var positions = _userPositionsService.GetPositions(new[] { user.Id });
			outMessage.Positions = positions.FastAny()
				? positions.SelectMany(x => x.Value)
					.Select(x => new UserProfilePosition
					{
						Director = !x.ParentUserId.HasValue
							? null
							: new CatalogValue()
							{
								Id = x.ParentUserId.Value,
								Name = x.ParentUserIdName
							},
						Position = new CatalogValue()
						{
							Id = x.Id,
							Name = x.Position
						},
					}).ToList()
				: new List<UserProfilePosition>(0);

			// When the customer lookup returns nothing, Customer is left unset and no error is
			// raised.
			var customer = _customersService.GetById(user.CustomerId);

			if (customer is not null)
			{
				outMessage.Customer = new CatalogValue()
				{
					Id = customer.Id,
					Name = customer.Title
				};
			}

			// For each linked mailbox a second lookup by its address collects the matching service
			// emails, so n mailboxes cost n+1 queries. LinkedEmail stays null, not empty, when the
			// user has none.
			var emails = _userEmailService.GetUserEmails(user, false);

			if (emails.FastAny())
			{
				outMessage.LinkedEmail = new List<UserEmailShortInfo>(emails.Count);

				foreach (var email in emails)
				{
					var serviceEmails = _userEmailService.GetUserEmails(email.Email);

					outMessage.LinkedEmail.Add(
						email.MapUserEmailShortInfo(serviceEmails));
				}
			}

			// Each active token becomes a connection entry, and the token passed in marks which
			// one belongs to this request. If the repository returns null, Connections stays null.
			outMessage.Connections = _tokenRepository
				.GetActiveTokens(id)
				?.Select(x => GetConnectionModel(x, token)).ToList();

			// A null, empty or whitespace culture falls back to CultureConst.Default, so the
			// response always carries a culture.
			outMessage.Culture = string.IsNullOrWhiteSpace(user.Culture)
				? CultureConst.Default
				: user.Culture;

			// The avatar URL is produced only when a photo is stored, and it is built with the
			// viewer's API token rather than the profiled user's.
			if (user.PhotoId != null)
			{
				outMessage.Avatar = UrlsHelper.GetAvatarUrl(user.Id, host, currentUser.ApiContext?.Token);
			}

			// Metrics are asked for without a quota id, scoped by the user and their customer.
			// UsingQuotaSize falls back to 0 when no metrics or used memory come back.
			var userUsedSpaces = _userQuotaService.GetUserMetrics(quotaId: null, userId: id, customerId: user.CustomerId);
			var percentetUserUsedSpaces = userUsedSpaces.GetUsedPercentage();

			outMessage.StorageData = new DataStorageData
			{
				Percentage = percentetUserUsedSpaces,
				UsingQuotaSize = userUsedSpaces?.Metrics?.UsedMemory ?? 0
			};

			// Quota name and size are filled only when a quota is attached. The name is localised
			// to the viewer's culture, so an admin sees it in their own language.
			if (userUsedSpaces?.Quota is not null)
			{
				outMessage.Quota = new CatalogValue()
				{
					Id = userUsedSpaces.Quota.Id,
					Name = userUsedSpaces.Quota.GetLocalizedName(currentUser.Culture),
				};

				outMessage.StorageData.QuotaSize = userUsedSpaces.Quota.Size;
			}

			// Users without saved settings keep TimeZone unset. A stored null for the
			// folder-structure flag is reported as false.
			var userSetting = _userSettingsService.Get(user);

			if (userSetting is not null)
			{
				outMessage.TimeZone = userSetting.Timezone;
				outMessage.ShowFolderStructureOnNavigation = userSetting.ShowFolderStructureOnNavigation ?? false;
			}

			// The service result is mapped by MapToResponse, which gives null when there are no
			// settings.
			outMessage.ClearDirectorySettings = MapToResponse(
				_directoriesRetentionPeriodSettingsService.GetUserDirectoryRetentionPeriodSettingList(id));

			return outMessage;
		}

		#endregion

		#region Save

		/// <summary>
		/// Сохранить пользователя
		/// </summary>
		/// <param name="request">Модель добавления/обновления</param>
		/// <param name="currentUser">Текущий пользователь</param>
		/// <returns></returns>
		public UserProfileData Save(
			UpdateUserProfileData request,
			User currentUser)
		{
			ArgumentNullException.ThrowIfNull(request);
			ArgumentNullException.ThrowIfNull(currentUser);

			// Data is required. Without it the request fails with BadRequest and EmptyValue before
			// either path runs.
			var userData = request?.Data ?? throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue, message: "EmptyParameter");
			var userProfileCommon = userData.Common;

			// A positive Id means an existing user, and only the section named by request.Type is
			// changed. Zero or a negative Id means creation, which is validated in full first.
			if (userData.Id > 0)
			{
				UpdateProfile(request, currentUser);
			}
			else
			{
				BaseValidation(request, userData, userProfileCommon, currentUser);
				AddNew(request, currentUser);
			}
			// The reset comes after either path. On creation AddNew has already written the new id
			// into userData, so the new user's entry is the one reset.
			_userService.ResetCache(userData.Id);
			// Returns the request's own data object as mutated by the path taken, for example the
			// new Id, a substituted quota or empty role and position lists, not a fresh read from
			// storage.
			return userData;
		}

		/// <summary>
		/// Создание нового пользователя
		/// </summary>
		/// <param name="request">Запрос</param>
		/// <param name="currentUser">Пользователь</param>
		/// <returns></returns>
		private void AddNew(
			UpdateUserProfileData request,
			User currentUser)
		{
			var userData = request.Data;
			var userProfileCommon = userData.Common;
			// BaseValidation has already ensured that Customer is set, has a positive id, exists
			// and is in the actor's scope, so the cast and dereference rely on it.
			var targetCustomerId = (int)userData.Customer.Id;
			// The quota is resolved before anything is created, so an invalid quota aborts
			// creation with no side effects.
			var effectiveTargetCustomerQuotaId = ResolveTargetCustomerQuota(
					userData,
					targetCustomerId,
					currentUser);

			// The target customer's settings supply the password policy used to check or generate
			// the new password.
			var customerSettings = _customerSettingsService.Get(targetCustomerId);
			// A requested mailbox is created before the user exists; its UserId is filled in once
			// registration returns.
			var savedEmail = CheckNewUserAndTryCreateEmail(currentUser, customerSettings, userData);

			// AlreadyCallTryFound is set because BaseValidation has already run TryFound on the
			// login and email. Users created here are always UserType.Default, and their
			// ExternalId is their login.
			var message = new AddAdminUserRequest
			{
				IsNewUser = userData.Id == 0,
				AlreadyCallTryFound = true,
				CustomerId = (int)userData.Customer.Id,
				FirstName = userProfileCommon.FirstName,
				Surname = userProfileCommon.SurName,
				MiddleName = userProfileCommon.MiddleName,
				Email = userData.Credentials.Email,
				Password = userData.Credentials.Password,
				Phone = userProfileCommon.Phone,
				UrlServerName = request.Host,
				BirthDate = userProfileCommon?.BirthDate,
				Address = userProfileCommon.Address,
				Gender = userProfileCommon?.Gender ?? 0,
				Login = userData.Credentials.Login,
				UserType = UserType.Default,
				UserStatus = userData.Status,
				AdditionalPhoneNumber = userProfileCommon.AdditionalPhone,
				ExternalId = userData.Credentials.Login,
				QuotaId = effectiveTargetCustomerQuotaId,
				AdditionalEmail = userData.Credentials?.AdditionalEmail
			};

			// The registration result is re-read by id to get the short user with its ContactId,
			// which the avatar upload needs.
			var savedUser = _registrationService.AddUserByAdmin(message);
			var savedUserShort = _userService.GetByIds([savedUser.Id], false).FirstOrDefault();

			// Links the mailbox created above to the new user by saving it again with the user's
			// id.
			if (savedEmail != null)
			{
				savedEmail.UserId = savedUserShort.Id;
				_emailService.SaveExists(savedEmail, currentUser, false);
			}

			// Roles are assigned with the actor as the one making the change. When none are given,
			// the data gets an empty list so the returned object never has null roles.
			if (userData.Roles.FastAny())
			{
				var roles = userData.Roles.Select(x => x.Id).ToList();
				_roleService.UpdateRoles(roles, savedUserShort, currentUser);
			}
			else
			{
				userData.Roles = [];
			}

			// Positions are stored for the new user with optional directors. An absent list is
			// replaced by an empty one in the returned data.
			if (userData.Positions.FastAny())
			{
				var positions = userData.Positions.Select(x => new UserPositionItem
				{
					Id = x.Position.Id,
					Position = x.Position.Name,
					UserId = savedUserShort.Id,
					ParentUserId = x.Director?.Id
				}).ToArray();

				_userPositionsService.UpdatePositions(positions, savedUserShort.Id);
			}
			else
			{
				userData.Positions = [];
			}

			// The avatar is processed only for a positive AvatarId, which refers to an uploaded
			// file record.
			if (userData.AvatarId != null)
			{
				if (userData.AvatarId > 0)
				{
					UploadAvatarInternal(savedUserShort.ContactId.Value, savedUserShort.Id, userData);
				}
			}

			// On creation only the first linked email is saved; any further entries in the list
			// are not used. It is saved with the link flag true, unlike the mailbox created above.
			var externalEmail = userData.LinkedEmail?.FirstOrDefault();

			if (externalEmail != null)
			{
				externalEmail.UserId = savedUserShort.Id;
				var linkedEmail = MapUserEmail(externalEmail, userData);
				_emailService.SaveExists(linkedEmail, currentUser, true);
			}

			// Writes the new id back so Save resets the right cache entry and returns it to the
			// caller.
			userData.Id = savedUser.Id;
		}

		/// <summary>
		/// Квота для нового пользователя с учетом целевой организации
		/// </summary>
		/// <param name="userData">Модель пользователя</param>
		/// <param name="targetCustomerId">Идентификатор целевой организации</param>
		/// <param name="currentUser">Текущий пользователь</param>
		/// <returns>Идентификатор квоты или null</returns>
		/// <exception cref="ApiException"></exception>
		private long? ResolveTargetCustomerQuota(
			UserProfileData userData,
			int targetCustomerId,
			User currentUser)
		{
			// Quota cases: a missing or non-positive id means no explicit quota, and null is
			// returned. An unknown id gives NotFoundQuota. A quota of the target customer is kept.
			// A non-default quota of another customer gives NoEqualsCustomers. A default quota of
			// another customer is swapped for the target's default. Example: quota 7 is the
			// default of customer 2 and the target is customer 5, so the result is customer 5's
			// default id, or null if it has none.
			var requestedQuotaId = userData.Quota?.Id;

			if (requestedQuotaId is null || requestedQuotaId.Value <= 0)
			{
				return null;
			}

			var requestedQuota = _userQuotaService.Get(requestedQuotaId.Value, null);

			if (requestedQuota is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.NotFoundQuota,
					"NotFoundQuota");
			}

			if (requestedQuota.CustomerId == targetCustomerId)
			{
				return requestedQuota.Id;
			}

			if (!requestedQuota.IsDefault)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.NoEqualsCustomers,
					"NoEqualsCustomers");
			}

			var targetQuota = _userQuotaService.GetDefault(targetCustomerId);

			// Replaces the quota in the request data so the returned profile shows the
			// substitution; it becomes null when the target customer has no default quota.
			userData.Quota = targetQuota is not null
				? new CatalogValue()
				{
					Id = targetQuota.Id,
					Name = targetQuota.GetLocalizedName(currentUser.Culture)
				}
				: null;

			// Records the actor, both customers and both quota ids so the silent replacement can
			// be traced afterwards.
			_logger.LogWarning(
				"Квота из другой организации заменена квотой целевой организации до создания пользователя. " +
				"ActorUserId:{ActorUserId}; ActorCustomerId:{ActorCustomerId}; TargetCustomerId:{TargetCustomerId}; " +
				"RequestedQuotaId:{RequestedQuotaId}; RequestedQuotaCustomerId:{RequestedQuotaCustomerId}; TargetQuotaId:{TargetQuotaId}",
				currentUser.Id,
				currentUser.CustomerId,
				targetCustomerId,
				requestedQuota.Id,
				requestedQuota.CustomerId,
				targetQuota?.Id);

			return targetQuota?.Id;
		}

		/// <summary>
		/// Новый пользователь / почта
		/// </summary>
		/// <param name="currentUser"></param>
		/// <param name="customerSettings">Настройки организации</param>
		/// <param name="userData">Модель пользователя</param>
		/// <returns></returns>
		/// <exception cref="ApiException"></exception>
		private UserEmail CheckNewUserAndTryCreateEmail(
			User currentUser,
			CustomerSettingDataModel customerSettings,
			UserProfileData userData)
		{
			// A customer without its own password policy gets the SaaS or pack default, depending
			// on the deployment mode. This changes only the settings object in memory and is not
			// saved here.
			if (customerSettings.PasswordSecurity == null)
			{
				customerSettings.PasswordSecurity = MessageSettingsHelper.IsSaas(_messageSettingsService)
					? _customerSettingsService.GetDefaultSaasSettings().PasswordSecurity
					: _customerSettingsService.GetDefaultPackSettings().PasswordSecurity;
			}

			// A null IsCreateEmail counts as false, so no mailbox is made unless it is asked for
			// explicitly.
			var createEmail = userData.Credentials.IsCreateEmail ?? false;
			var isPasswordProvided = !string.IsNullOrWhiteSpace(userData.Credentials.Password);
			var passwordSource = isPasswordProvided ? "Provided" : "AutoGenerated";
			var requestedPassword = userData.Credentials.Password;
			// Used only for logging. True when the password is null or empty or has no leading or
			// trailing whitespace; for example " abc" gives false and "abc" gives true.
			var passwordMatchesTrimmed = string.IsNullOrEmpty(requestedPassword) ||
			                             string.Equals(requestedPassword, requestedPassword.Trim(), StringComparison.Ordinal);

			// A missing password is generated, as a mailbox-style password when a mailbox is
			// requested and otherwise under the customer policy. It is written back into the
			// credentials, so it flows into the registration request and the mailbox.
			if (!isPasswordProvided)
			{
				userData.Credentials.Password = createEmail
					? PasswordHelper.GenerateEmailPassword()
					: PasswordHelper.GeneratePassword(customerSettings.PasswordSecurity);
			}

			// Only a mailbox request with an explicit server id is checked by that server's rules.
			// All other cases, including a mailbox whose server is later found by domain, are
			// checked against the customer policy.
			var passwordValidationReport = createEmail && userData.Credentials.EmailServerId != null
				? ValidateEmailPassword(userData.Credentials)
				: PasswordHelper.ValidatePasswordWithReport(userData.Credentials.Password, customerSettings.PasswordSecurity);

			// The failure log reports the failed rule and character-class flags, not the password
			// itself. A report from ValidateEmailPassword carries only IsValid and FailedRule, so
			// its other flags keep their default values.
			if (!passwordValidationReport.IsValid)
			{
				_logger.LogWarning(
					"Пароль пользователя не прошел валидацию. " +
					"Rule:{Rule}; Source:{PasswordSource}; Length:{PasswordLength}; " +
					"HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; HasSpecial:{HasSpecial}; " +
					"HasWhitespace:{HasWhitespace}; HasControl:{HasControl}; HasForbiddenSpecial:{HasForbiddenSpecial}; " +
					"HasUnsupported:{HasUnsupported}; HasCyrillic:{HasCyrillic}; PasswordMatchesTrimmed:{PasswordMatchesTrimmed}; " +
					"IsCreateEmail:{IsCreateEmail}; CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}",
					passwordValidationReport.FailedRule,
					passwordSource,
					passwordValidationReport.Length,
					passwordValidationReport.HasUpper,
					passwordValidationReport.HasLower,
					passwordValidationReport.HasDigit,
					passwordValidationReport.HasSpecial,
					passwordValidationReport.HasWhitespace,
					passwordValidationReport.HasControlCharacter,
					passwordValidationReport.HasForbiddenSpecialCharacter,
					passwordValidationReport.HasUnsupportedCharacter,
					passwordValidationReport.HasCyrillic,
					passwordMatchesTrimmed,
					createEmail,
					currentUser?.Id,
					userData.Customer?.Id,
					userData.Credentials?.Login);
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.PasswordValidationFailed,
					"InvalidPassword");
			}

			_logger.LogDebug(
				"Пароль пользователя прошел валидацию. Source:{PasswordSource}; Length:{PasswordLength}; " +
				"HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; HasSpecial:{HasSpecial}; " +
				"HasWhitespace:{HasWhitespace}; HasControl:{HasControl}; HasForbiddenSpecial:{HasForbiddenSpecial}; " +
				"HasUnsupported:{HasUnsupported}; PasswordMatchesTrimmed:{PasswordMatchesTrimmed}; " +
				"IsCreateEmail:{IsCreateEmail}; CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}",
				passwordSource,
				passwordValidationReport.Length,
				passwordValidationReport.HasUpper,
				passwordValidationReport.HasLower,
				passwordValidationReport.HasDigit,
				passwordValidationReport.HasSpecial,
				passwordValidationReport.HasWhitespace,
				passwordValidationReport.HasControlCharacter,
				passwordValidationReport.HasForbiddenSpecialCharacter,
				passwordValidationReport.HasUnsupportedCharacter,
				passwordMatchesTrimmed,
				createEmail,
				currentUser?.Id,
				userData.Customer?.Id,
				userData.Credentials?.Login);

			// Stays null when no mailbox was requested, which tells AddNew that there is nothing
			// to link.
			UserEmail userEmail = null;

			if (createEmail)
			{
				// An explicit server id wins. Without one, the server is looked up by the email's
				// domain within the target customer.
				var emailServer = userData.Credentials.EmailServerId == null
					? _emailService.FindServerByDomain(userData.Credentials.Email, (int)userData.Customer.Id)
					: _emailServerRepository.Get(userData.Credentials.EmailServerId.Value);

				if (emailServer is null)
				{
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.NotFoundEmailServer,
						nameof(ApiStatusCodeSpecials.NotFoundEmailServer));
				}

				// The server must already have its integration set up before a mailbox can be
				// created on it.
				if (!_emailServerIntegrationService.HasIntegrationSetup(emailServer))
				{
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.SetupEmailSshIntegration,
						nameof(ApiStatusCodeSpecials.SetupEmailSshIntegration));
				}

				var email = new UserEmail
				{
					Login = userData.Credentials.Login,
					EmailServer = emailServer,
					Email = userData.Credentials.Email,
					Password = userData.Credentials.Password
				};

				_logger.LogDebug(
					"Подготовка к созданию почтового ящика для нового пользователя. " +
					"CurrentUserId:{CurrentUserId}; CustomerId:{CustomerId}; TargetLogin:{TargetLogin}; EmailServerId:{EmailServerId}; " +
					"PasswordLength:{PasswordLength}; HasUpper:{HasUpper}; HasLower:{HasLower}; HasDigit:{HasDigit}; " +
					"HasSpecial:{HasSpecial}; HasWhitespace:{HasWhitespace}; HasForbiddenSpecial:{HasForbiddenSpecial}",
					currentUser?.Id,
					userData.Customer?.Id,
					userData.Credentials?.Login,
					emailServer.Id,
					passwordValidationReport.Length,
					passwordValidationReport.HasUpper,
					passwordValidationReport.HasLower,
					passwordValidationReport.HasDigit,
					passwordValidationReport.HasSpecial,
					passwordValidationReport.HasWhitespace,
					passwordValidationReport.HasForbiddenSpecialCharacter);

				// Existence is checked on the mail server first. NoPermission or Found aborts; any
				// other status goes on to creation.
				var checkStatus = _emailServerIntegrationService.CheckEmailExists(email);

				if (checkStatus == EmailExistsStatus.NoPermission)
				{
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmailNoPermission);
				}

				if (checkStatus == EmailExistsStatus.Found)
				{
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmailExists);
				}

				try
				{
					// IsLink false creates a new mailbox rather than linking one. SkipExists is
					// true because existence was just checked, and the actor is the owner because
					// the target user does not exist yet.
					userEmail = _emailService.Save(new SaveEmailRequest
					{
						Email = email,
						User = currentUser,
						IsLink = false,
						SkipExists = true
					});
				}
				catch (ApiException)
				{
					// ApiExceptions pass through unchanged so their specific codes reach the
					// caller; any other failure is logged and turned into UnableCreateEmail.
					throw;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Can't create email by create user, {ExMessage}", ex.Message);
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.UnableCreateEmail,
						"CantCreateEmail");
				}
			}

			return userEmail;
		}

		/// <summary>
		/// Wraps the email service's yes/no answer in a report. The caller ensures EmailServerId is
		/// set before this is called.
		/// </summary>
		private PasswordValidationReport ValidateEmailPassword(
			UserProfileCredentials data)
		{
			return new PasswordValidationReport
			{
				IsValid = _emailService.ValidateEmailPassword(data.EmailServerId.Value, data.Password),
				FailedRule = PasswordValidationFailedRule.None
			};
		}

		#endregion

		/// <summary>
		/// Обновление пользователя
		/// </summary>
		/// <param name="request">Модель обновления</param>
		/// <param name="currentUser">Текущий пользователь</param>
		/// <returns></returns>
		private void UpdateProfile(UpdateUserProfileData request, User currentUser)
		{
			var userData = request.Data;
			var userProfileCommon = userData.Common;
			// Fetched fresh by id; the request carries only the changes, not the stored user.
			var user = _userService.GetByIds([userData.Id], true).FirstOrDefault();

			if (user is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.UserIsANotExists,
					"UserIsNotExists");
			}

			// For LDAP users the common, credentials, email and positions sections are refused
			// even when users edit themselves. Other sections stay open to them.
			if (user.Type == UserType.Ldap)
			{
				if (request.Type == UserProfileDataType.Common ||
					request.Type == UserProfileDataType.Credentials ||
					request.Type == UserProfileDataType.Email ||
					request.Type == UserProfileDataType.Positions)
				{
					throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
						"NoRights");
				}
			}

			// Editing oneself needs no scope check. Editing another user needs access to that
			// user's customer.
			if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
					"NoRights");
			}

			var credentials = userData.Credentials;

			// Exactly one section is applied per request. A Type with no case here changes
			// nothing, but the device cache below is still cleared.
			switch (request.Type)
			{
				case UserProfileDataType.Positions:
					{
						HandlePositionsUpdate(userData, user);
						break;
					}

				case UserProfileDataType.Credentials:
					{
						HandleCredentialsUpdate(credentials, user);
						break;
					}

				case UserProfileDataType.CredentialEmail:
					{
						HandleCredentialEmailUpdate(credentials, user, currentUser);
						break;
					}

				case UserProfileDataType.Roles:
					{
						HandleRolesUpdate(userData, user, currentUser);
						break;
					}

				case UserProfileDataType.Customer:
					{
						HandleCustomerUpdate(userData, user, currentUser);
						break;
					}

				case UserProfileDataType.Common:
					{
						HandleCommonUpdate(request, userProfileCommon, user);
						break;
					}

				case UserProfileDataType.Quota:
					{
						HandleQuotaUpdate(userData, currentUser);
						break;
					}

				case UserProfileDataType.Status:
					{
						HandleStatusUpdate(userData);
						break;
					}

				case UserProfileDataType.Email:
					{
						HandleLinkedEmailsUpdate(userData, user, currentUser);
						break;
					}

				case UserProfileDataType.AdditionalEmail:
					{
						HandleAdditionalEmailUpdate(credentials, user);
						break;
					}

				case UserProfileDataType.Timezone:
					{
						HandleTimezoneUpdate(request, user);
						break;
					}

				case UserProfileDataType.Culture:
					{
						HandleCultureUpdate(request, user);
						break;
					}

				case UserProfileDataType.Disk:
					{
						HandleDiskSettingsUpdate(request, user);
						break;
					}

				case UserProfileDataType.ClearDirectoriesSettings:
					{
						HandleClearDirectoriesSettingsUpdate(request, userData);
						break;
					}
			}

			// Обнулим кэш девайсов
			_settingsCache.Clear();
		}

		#region HandlePositionUpdate

		private void HandlePositionsUpdate(
			UserProfileData userData,
			User user)
		{
			// A null Positions list becomes an empty array, so UpdatePositions always gets an
			// array for this user and never null.
			var positions = userData.Positions
				?.Select(x => new UserPositionItem
				{
					Id = x.Position.Id,
					Position = x.Position.Name,
					UserId = user.Id,
					ParentUserId = x.Director?.Id
				}).ToArray() ?? [];

			_userPositionsService.UpdatePositions(positions, user.Id);
		}

		#endregion

		#region HandleCredentialsUpdate

		private void HandleCredentialsUpdate(
			UserProfileCredentials credentials,
			User user)
		{
			// Login changes are allowed only outside SaaS mode.
			if (MessageSettingsHelper.IsSaas(_messageSettingsService))
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.IsNotPackInstanceMethod,
					"NoPackInstance");
			}

			if (credentials is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			if (string.IsNullOrWhiteSpace(credentials.Login))
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyOrWhiteSpaceLogin,
					nameof(ApiStatusCodeSpecials.EmptyOrWhiteSpaceLogin));
			}

			// Login must be unique: another user with this login gives Conflict, while finding the
			// same user is fine.
			var existsUserByLogin = _userService.Get(credentials.Login);

			if (existsUserByLogin != null && existsUserByLogin.Id != user.Id)
			{
				throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.LoginAlreadyUsed,
					"User already exists " + credentials.Login);
			}

			// The comparison ignores case, so a change in case only (for example Ivan to ivan)
			// saves nothing and publishes no event.
			if (string.Equals(credentials.Login, user.Login, StringComparison.InvariantCultureIgnoreCase) == false)
			{
				// Email is read before and after Update so the published message carries both the
				// old and the new value.
				var oldEmail = user.Email;
				user.Login = credentials.Login;
				_userService.Update(user);
				var newEmail = user.Email;
				// When the user has no email, the login is used if it is a valid email; otherwise
				// the login plus "@" plus the "domain" message setting, so login ivan with domain
				// D gives ivan@D.
				if (string.IsNullOrWhiteSpace(newEmail))
				{
					newEmail = StringHelper.IsValidEmail(credentials.Login)
						? credentials.Login
						: user.Login + "@" + _messageSettingsService.GetByKey("domain");
				}

				var profileSyncMessage = new PagesUserProfileChangedMessage
				{
					UserId = user.Id,
					OldEmail = oldEmail,
					NewEmail = newEmail,
					ChangedAtUtc = DateTime.UtcNow,
					CustomerId = (long?)user.CustomerId
				};

				// A failed publish is only logged as a warning, because the login change has
				// already been saved.
				try
				{
					_bus.Publish(profileSyncMessage);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Не удалось отправить событие синхронизации профиля pages для пользователя {UserId}", user.Id);
				}
			}
		}

		#endregion

		#region HandleCredentialEmailUpdate

		private void HandleCredentialEmailUpdate(
			UserProfileCredentials credentials,
			User user,
			User currentUser)
		{
			if (credentials is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// Outside SaaS an empty email is accepted only from an admin. In SaaS it is always
			// required, as the next check enforces.
			if (MessageSettingsHelper.IsSaas(_messageSettingsService) == false)
			{
				if (!currentUser.IsAdmin()
					&& string.IsNullOrWhiteSpace(credentials.Email))
				{
					throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.InputEmptyEmail,
						"InputEmptyEmail ");
				}
			}

			if (MessageSettingsHelper.IsSaas(_messageSettingsService) &&
				string.IsNullOrWhiteSpace(credentials.Email))
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.InputEmptyEmail,
					"InputEmptyEmail ");
			}

			// Any non-empty email must parse as an address before the checks that touch storage.
			if (string.IsNullOrWhiteSpace(credentials.Email) == false &&
				credentials.Email.ParseEmail() == null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.InvalidEmail,
					nameof(ApiStatusCodeSpecials.InvalidEmail));
			}

			// An actor without scope access to the user's customer, typically users editing
			// themselves, may change the email only when that customer has SMTP notifying
			// configured.
			if (!_customerScopeAccessService.HasAccess(currentUser, user.CustomerId) &&
				!_customerSettingsService.HasSettingsSmtpNotifying(user.CustomerId))
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.NotConfiguredCustomersEmail,
					nameof(ApiStatusCodeSpecials.NotConfiguredCustomersEmail));
			}

			if (!string.IsNullOrWhiteSpace(credentials.Email))
			{
				// Email must be unique among users; finding the same user is not a clash.
				var existUser = _userService.TryFound(credentials.Email, null);

				if (existUser != null && existUser.Id != user.Id)
				{
					throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.EmailAlreadyUsed,
						"User already exists " + credentials?.Email);
				}
			}

			// Case-insensitive comparison, so only a real change goes to ChangeEmail. The actor
			// counts as admin for the change exactly when they have scope access to the user's
			// customer.
			if (string.Equals(user.Email, credentials.Email, StringComparison.InvariantCultureIgnoreCase) == false)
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

		#endregion

		#region HandleRolesUpdate

		private  void HandleRolesUpdate(
			UserProfileData userData,
			User user,
			User currentUser)
		{
			// The submitted list replaces the user's roles; a null list is passed as an empty one.
			_roleService.UpdateRoles(userData.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0),
				user,
				currentUser);
		}

		#endregion

		#region HandleCustomerUpdate

		private void HandleCustomerUpdate(UserProfileData userData, User user, User currentUser)
		{
			if (userData.Customer is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// A super admin can be moved only by another super admin.
			if (user.IsSuperAdmin() && !currentUser.IsSuperAdmin())
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
					"NoRights");
			}

			// The actor needs scope access to both the current and the new customer.
			if (!_customerScopeAccessService.HasAccess(currentUser, user.CustomerId) ||
				!_customerScopeAccessService.HasAccess(currentUser, (int)userData.Customer.Id))
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
					"NoRights");
			}

			// After the move, this user's root-directory cache is reset and the whole directory
			// cache is cleared, so directory listings are rebuilt for the new customer.
			_userService.ChangeCustomer(user, (int)userData.Customer.Id);
			_directoryService.ResetRootDirectoriesCache(new List<long> { user.Id });
			_directoryCache.Clear();
		}

		#endregion

		#region HandleCommonUpdate

		private void HandleCommonUpdate(UpdateUserProfileData request, UserProfileCommon userProfileCommon, User user)
		{
			if (userProfileCommon is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// The phone is normalised before the uniqueness lookup, so differently formatted
			// numbers are compared in one form. A clash with another user gives Conflict.
			if (string.IsNullOrEmpty(userProfileCommon.Phone) == false)
			{
				userProfileCommon.Phone = userProfileCommon.Phone.ParsePhone()?.NormalizePhone();
				var userPhone = _userService.TryFound(userProfileCommon.Phone, null);

				if (userPhone != null && userPhone.Id != user.Id)
				{
					throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.PhoneAlreadyUsed,
						"User already exists " + userProfileCommon.Phone);
				}
			}

			// Login, email, status, customer and external id are copied from the stored user, so
			// this section cannot change them; only the personal fields come from the request.
			var updateProfile = new UpdateProfileData
			{
				NewProfile = new UpdateProfileRequest
				{
					BirthDate = userProfileCommon.BirthDate,
					Address = userProfileCommon.Address,
					PhoneNumber = userProfileCommon.Phone,
					Gender = userProfileCommon.Gender,
					FirstName = userProfileCommon.FirstName,
					Surname = userProfileCommon.SurName,
					MiddleName = userProfileCommon.MiddleName,
					AdditionalPhoneNumber = userProfileCommon.AdditionalPhone,
					Login = user.Login,
					Email = user.Email,
					Status = user.Status,
					CustomerId = user.CustomerId,
					ExternalId = user.Contact.ExternalId
				},
				User = user,
				UrlServerName = request.Host,
				IsCheckPassword = true
			};

			_userManager.UpdateProfile(updateProfile);
		}

		#endregion

		#region HandleQuotaUpdate

		private void HandleQuotaUpdate(UserProfileData userData, User currentUser)
		{
			// A positive quota id sets the user's quota relation; a missing or zero id removes it.
			if ((userData.Quota?.Id ?? 0) > 0)
			{
				_quotaRelationsService.Update(EntityTypes.User, userData.Id, userData.Quota.Id, currentUser);
			}
			else
			{
				_quotaRelationsService.Delete(EntityTypes.User, userData.Id, currentUser);
			}
		}

		#endregion

		#region HandleStatusUpdate

		private void HandleStatusUpdate(UserProfileData userData)
		{
			// The submitted status is passed straight to the user service; no check is done here.
			_userService.ChangeStatus(userData.Id, userData.Status);
		}

		#endregion

		#region HandleLinkedEmailsUpdate

		private void HandleLinkedEmailsUpdate(UserProfileData userData, User user, User currentUser)
		{
			// Synchronises linked mailboxes. Stored ids missing from the submitted positive ids
			// are deleted, entries with Id 0 are created, and submitted positive ids are kept
			// unchanged. Example: stored {3, 5}, submitted [{Id 5}, {Id 0}] deletes 3, keeps 5 and
			// creates one. A null list deletes all of them.
			var existsLink = _userEmailService
				.GetUserEmails(user, false)
				.Select(x => x.Id);

			var newEmailsIds = userData.LinkedEmail?
						.Where(x => x.Id > 0)
						.Select(x => x.Id)
						.ToList() ?? new List<long>(0);

			var newEmails = userData.LinkedEmail?
						.Where(x => x.Id == 0)
						.ToList() ?? new List<UserEmailShortInfo>(0);

			// The stored ids are a deferred query that runs here, before any new mailbox is saved,
			// so new mailboxes are never deleted in the same call.
			var forDelete = existsLink
				.Where(x => !newEmailsIds.Contains(x))
				.ToList();

			if (forDelete.FastAny())
			{
				foreach (var ix in forDelete)
				{
					_userEmailService.DeleteUserEmail(ix, currentUser);
				}
			}

			if (newEmails.FastAny())
			{
				foreach (var item in newEmails)
				{
					// The user id is set on the item as well, although MapUserEmail also takes
					// UserId from userData.
					item.UserId = userData.Id;

					var email = MapUserEmail(item, userData);

					_emailService.SaveExists(email, currentUser, true);
				}
			}
		}
		#endregion

		#region HandleAdditionalEmailUpdate

		private void HandleAdditionalEmailUpdate(UserProfileCredentials credentials, User user)
		{
			if (credentials is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// The value is passed as it is, null included; what an empty value means is up to the
			// user manager.
			_userManager.ChangeAdditionalEmail(credentials.AdditionalEmail, user);
		}

		#endregion

		#region HandleTimezoneUpdate

		private void HandleTimezoneUpdate(UpdateUserProfileData request, User user)
		{
			// Null request, data or timezone all give BadRequest with EmptyValue before the
			// settings are touched.
			if (request?.Data?.TimeZone is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			SetUserTimeZone(request.Data.TimeZone, user);
		}

		#endregion

		#region HandleCultureUpdate

		private void HandleCultureUpdate(UpdateUserProfileData request, User user)
		{
			// A blank culture is rejected; the culture name itself is not checked here.
			if (string.IsNullOrWhiteSpace(request?.Data?.Culture))
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			_userService.UpdateCulture(request.Data.Culture, user.Id);
		}

		#endregion

		#region HandleDiskSettingsUpdate

		private void HandleDiskSettingsUpdate(UpdateUserProfileData request, User user)
		{
			// The null check on the flag happens in SetUserDiskSettings.
			SetUserDiskSettings(request.Data.ShowFolderStructureOnNavigation, user);
		}

		#endregion

		#region HandleClearDirectoriesSettingsUpdate

		private void HandleClearDirectoriesSettingsUpdate(UpdateUserProfileData request, UserProfileData userData)
		{
			if (request.Data.ClearDirectorySettings is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "ClearDirectorySettings param is empty");
			}

			// The response-shaped settings are turned back into a request by ToRequest and
			// upserted for the user.
			_directoriesRetentionPeriodSettingsService.UpsertUserDirectoryRetentionPeriodSetting(
				userData.Id,
				UserClearDirectorySettingsResponse.ToRequest(request.Data.ClearDirectorySettings));
		}

		#endregion

		#region Support methods

		/// <summary>
		/// Маппинг к почтовая связь
		/// </summary>
		/// <param name="item">Модель</param>
		/// <param name="userData">Модель пользователя</param>
		/// <returns></returns>
		private static UserEmail MapUserEmail(
			UserEmailShortInfo item,
			UserProfileData userData)
		{
			// Only the server id is copied, into a new EmailServer shell, so item.EmailServer must
			// not be null.
			return new UserEmail()
			{
				Email = item.Email,
				Login = item.Login,
				Password = item.Password,
				UserId = userData.Id,
				EmailServer = new EmailServer()
				{
					Id = item.EmailServer.Id
				}
			};
		}

		/// <summary>
		/// Установить тайм зона для пользователя
		/// </summary>
		/// <param name="timezone">таймзона</param>
		/// <param name="user">Пользователь</param>
		private void SetUserTimeZone(UserTimezone timezone, User user)
		{
			// Read-modify-write of the whole settings object, so the user's other settings are
			// kept.
			var setting = _userSettingsService.Get(user);
			setting.Timezone = timezone;
			_userSettingsService.Save(user, setting);
		}

		private void SetUserDiskSettings(bool? showFolderStructureOnNavigation, User user)
		{
			if (showFolderStructureOnNavigation is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// Same read-modify-write as the timezone; only the folder-structure flag changes.
			var setting = _userSettingsService.Get(user);
			setting.ShowFolderStructureOnNavigation = showFolderStructureOnNavigation.Value;
			_userSettingsService.Save(user, setting);
		}

		private void BaseValidation(
			UpdateUserProfileData request,
			UserProfileData userData,
			UserProfileCommon userProfileCommon,
			User currentUser)
		{
			if (request is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// A missing, zero or negative customer id is rejected before any lookup.
			if ((userData.Customer?.Id ?? 0) <= 0)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.NotSelectCustomer,
					"SelectCustomer");
			}

			var customerId = (int)userData.Customer.Id;

			// Creating a user in a customer requires scope access to that customer, even though no
			// user exists yet.
			if (!_customerScopeAccessService.HasAccess(currentUser, customerId))
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, ApiStatusCodeSpecials.RightAccessDenied,
					"NoRights");
			}

			if (_customersService.GetById(customerId) is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.CustomerIsANotExists,
					"CustomerIsNotExists");
			}

			if (!string.IsNullOrEmpty(userData.Credentials?.Email) && userData.Credentials.Email.ParseEmail() is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.InvalidEmail,
					nameof(ApiStatusCodeSpecials.InvalidEmail));
			}

			if (userData?.Credentials is null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, ApiStatusCodeSpecials.EmptyValue,
					message: "EmptyParameter");
			}

			// One lookup covers both login and email, so a single existing user can block the
			// request on either value.
			var userIsExisting = _userService.TryFound(
				userData.Credentials.Login,
				userData.Credentials.Email);

			if (userIsExisting is not null)
			{
				// A found user whose login equals the submitted one exactly is reported as a login
				// clash; any other match is reported as an email clash.
				if (userIsExisting.Login == userData.Credentials.Login)
				{
					throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.LoginAlreadyUsed,
						"User already exists " + userData.Credentials?.Login);
				}

				throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.EmailAlreadyUsed,
					"User already exists " + userData.Credentials?.Email);
			}

			// The phone is normalised and checked. Any user holding this phone blocks creation,
			// since the new user cannot match itself.
			if (!string.IsNullOrEmpty(userProfileCommon.Phone))
			{
				userProfileCommon.Phone = userProfileCommon.Phone.ParsePhone()?.NormalizePhone();
				var userPhone = _userService.TryFound(userProfileCommon.Phone, null);

				if (userPhone != null)
				{
					throw new ApiException(ApiStatusCode.Conflict, ApiStatusCodeSpecials.PhoneAlreadyUsed,
						"User already exists " + userProfileCommon?.Phone);
				}
			}
		}

		/// <summary>
		/// Takes the uploaded file from the default storage, accepts only JPEG, PNG or BMP content,
		/// saves a copy and publishes a message that sets the avatar for both the contact and the
		/// user.
		/// </summary>
		private void UploadAvatarInternal(long contactId, long userId, UserProfileData userData)
		{
			if (userData.AvatarId is null)
			{
				return;
			}

			var fileDataModel = _fileRepository.Get(userData.AvatarId.Value);
			// The storage is obtained by blocking on its async factory, because this method is
			// synchronous.
			var storage = _externalStorageFactory.GetDefaultAsync().Result;

			// Передача в сервис аватар
			PersistAvatarImageMessage loadAvatarModel = null;

			var fileStreamReal = storage.GetStream(new PersistStorageRequest
			{
				ExternalId = fileDataModel.ExternalId,
				StorageName = FileStorageConsts.DocDefault
			});

			if (fileStreamReal is null)
			{
				_logger.LogWarning("Stream found FileStorageId:{FileExternalId};", fileDataModel.ExternalId);
				return;
			}

			_logger.LogWarning("Stream found FileStorageId:{FileExternalId};Length:{StreamLength};",
				fileDataModel.ExternalId, fileStreamReal.Length);

			var entities = new List<PersistAvatarEntity>();

			var contactEntity = new PersistAvatarEntity
			{
				Id = contactId,
				Type = AvatarType.Contact
			};

			entities.Add(contactEntity);

			var userEntity = new PersistAvatarEntity
			{
				Id = userId,
				Type = AvatarType.User
			};

			entities.Add(userEntity);

			// The message names both the contact and the user entity. Its size and name come from
			// the file record, with the name HTML-decoded.
			loadAvatarModel = new PersistAvatarImageMessage
			{
				Entities = entities,
				FileName = WebUtility.HtmlDecode(fileDataModel.Name),
				MimeType = fileDataModel.MimeType,
				CurrentUserId = userId,
				ContentLength = fileDataModel.Size
			};

			try
			{
				// The stream is rewound before the content-type check and again before the save,
				// so each read starts at the first byte.
				fileStreamReal.Position = 0;
				var mimeType = fileStreamReal.GetContentType().ToLowerInvariantLocal();
				var mimePass = false;

				// Only these three lowercase types pass. Any other type is logged and skipped
				// without an error to the caller, and the finally block still removes the uploaded
				// file.
				if (mimeType == "image/jpeg" ||
					mimeType == "image/png" ||
					mimeType == "image/bmp")
				{
					mimePass = true;
				}

				if (!mimePass)
				{
					_logger.LogError("Incorrect avatar MimeType: {MimeType} for user {UserId} ", mimeType, userId);
					return;
				}

				fileStreamReal.Position = 0;

				// The id of the saved copy goes into the message so its consumer can find the
				// image.
				loadAvatarModel.FileStorageId = storage.Save(new PersistStorageRequest
				{
					ExternalId = contactEntity.ExtId ?? "",
					Stream = fileStreamReal
				});

				_bus.Publish(loadAvatarModel);

				_logger.LogWarning("Publish to save avatar FileStorageId:{FileStorageId};ExternalId:{ContactEntityExtId};",
					loadAvatarModel.FileStorageId, contactEntity.ExtId);
			}
			catch (Exception ex)
			{
				// Upload errors are logged and swallowed, so user creation still succeeds without
				// an avatar.
				_logger.LogError(ex, "Upload avatar error,{ExMessage}", ex.Message);
			}
			finally
			{
				// удаляем записи о временных файлах
				_fileRepository.Delete(userData.AvatarId.Value);
				// Removes both the uploaded file's record and its stored content once the upload
				// attempt is over.
				storage.Delete(new PersistStorageRequest
				{
					ExternalId = fileDataModel.ExternalId
				});
			}
		}
		#endregion

		private static ConnectionModel GetConnectionModel(AccessToken token, AccessToken currentToken)
		{
			// IsOwner marks the token the current request uses. The connection's date is the
			// token's timestamp.
			var outMessage = new ConnectionModel()
			{
				Id = token.Id,
				Date = token.Timestamp,
				IsOwner = token.Id == currentToken.Id
			};

			// The token's Ip field holds ApiContext JSON. When it parses, SystemName joins the
			// non-blank Os and Browser, so A and B give "A, B" and only A gives "A". Text that is
			// not JSON leaves Ip and SystemName unset.
			if (token.Ip?.TryParseJson(out ApiContext context) == true)
			{
				outMessage.Ip = context.Ip;
				var platforms = new List<string>(2);

				if (string.IsNullOrWhiteSpace(context.Os) == false)
				{
					platforms.Add(context.Os);
				}

				if (string.IsNullOrWhiteSpace(context.Browser) == false)
				{
					platforms.Add(context.Browser);
				}

				outMessage.SystemName = string.Join(", ", platforms);
			}

			return outMessage;
		}

		/// <summary>
		/// Null in gives null out. Trash settings and each selected-directory setting are mapped by
		/// the overload below, and a null directory list stays null.
		/// </summary>
		private static UserClearDirectorySettingsResponse MapToResponse(UserClearDirectorySettingsView view)
		{
			if (view is null)
			{
				return null;
			}

			return new UserClearDirectorySettingsResponse
			{
				ClearTrashSettings = MapToResponse(view.ClearTrashSettings),
				CleanSelectedDirectoriesSettings = view.CleanSelectedDirectoriesSettings
					?.Select(MapToResponse)
					.ToList()
			};
		}

		/// <summary>
		/// Moves the fields of view.Setting up into the response next to the overlapping settings,
		/// so a non-null view must carry a Setting.
		/// </summary>
		private static DirectoryRetentionPeriodSettingResponse MapToResponse(
			DirectoryRetentionPeriodSettingView view)
		{
			if (view is null)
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
