/*
 * Serves the api/v2/UserInfo endpoints that read and edit one user's profile card. Get loads the
 * target user, checks customer-scope access, and builds general and additional sections from the
 * stored contact and its JSON extras. It may add a filtered, paged list of active connections, and
 * it adds quota usage, linked emails and, for the caller's own card, permission codes. Update
 * checks access and email, then UpdateUserInfo compares the request with stored state through the
 * Has*Changes helpers. Only changed parts reach the profile, role, quota, position and email
 * services, and an UpdateProfileMessage is then published on the bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Services.Messages;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Controllers.V2 {
    /// <summary>
    /// Every action needs an authenticated caller. Each action also names a permission resolver
    /// through RequiresResolvedPermission.
    /// </summary>
    [Authorize]
    [Route("api/v2/[controller]")]
    public class UserInfoController : BaseControllerV2 {
        private readonly IConnectionRepository _connectionRepository;
        private readonly IUserRepository _userRepository;
        private readonly IAccessTokenRepository _tokenRepository;
        /// <summary>
        /// _tokenRepository supplies the last-login time in FillAdditionalInfo, and
        /// _accessTokenRepository resolves the caller's current token for connection mapping.
        /// </summary>
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IAvatarManager _avatarManager;
        private readonly Storage.Server.Services.IChatUserManager _userManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IRoleService _roleService;
        /// <summary>
        /// Assigned from the ISingleRmqBus constructor argument and used only to publish
        /// UpdateProfileMessage at the end of UpdateUserInfo.
        /// </summary>
        private readonly IBusManager _bus;
        private readonly ICustomersService _customersService;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IEmailService _emailService;
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IUserEmailService _userEmailService;
        private readonly IUserPermissionService _userPermissionService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        /// <summary>
        /// Each argument is stored in the field of the same role. connectionRepository comes last
        /// in the parameter list but is assigned first.
        /// </summary>
        public UserInfoController(IUserRepository userRepository, IAccessTokenRepository tokenRepository, IAccessTokenRepository accessTokenRepository, IAvatarManager avatarManager, IMessageSettingsService messageSettingsService, IRoleService roleService, ISingleRmqBus bus, Storage.Server.Services.IChatUserManager userManager, IUserPositionsService userPositionsService, IUserQuotasRepository userQuotasRepository, IUserQuotaService userQuotaService, ICustomersService customersService, IEmailService emailService, IEmailNotifyService emailNotifyService, IUserEmailService userEmailService, IUserPermissionService userPermissionService, ICustomerScopeAccessService customerScopeAccessService, IConnectionRepository connectionRepository) {
            _connectionRepository = connectionRepository;
            _userRepository = userRepository;
            _tokenRepository = tokenRepository;
            _accessTokenRepository = accessTokenRepository;
            _avatarManager = avatarManager;
            _messageSettingsService = messageSettingsService;
            _roleService = roleService;
            _bus = bus;
            _userManager = userManager;
            _userPositionsService = userPositionsService;
            _userQuotasRepository = userQuotasRepository;
            _userQuotaService = userQuotaService;
            _customersService = customersService;
            _emailService = emailService;
            _emailNotifyService = emailNotifyService;
            _userEmailService = userEmailService;
            _userPermissionService = userPermissionService;
            _customerScopeAccessService = customerScopeAccessService;
        }
        [HttpGet]
        [Route("Common")]
        [RequiresResolvedPermission(typeof(UserInfoReadPermissionResolver))]
        public IActionResult Get([FromQuery] long userId, [FromQuery] Storage.Server.Controllers.Models.V2.UserInfo.ConnectionFilter filter = null) {
            // A user whose status is Delete gets the same "User not found" 400 response as a
            // missing id.
            var user = _userRepository.Get(userId);
            if (user == null || (int)user.Status == (int)UserStatus.Delete)
                return BadRequest("User not found");
            // The caller is re-resolved through the user repository, and this object is used for
            // the access and permission checks below.
            var currentUser = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
            // Viewing your own card is always allowed. Viewing anyone else needs scope access to
            // that user's customer, and a refusal throws ApiException with NoRights rather than
            // returning a status result.
            if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
                throw new ApiException(ApiStatusCode.Error, UserInfoErrorCode.NoRights, "NoRights");
            var contact = user.Contact;
            ContactAdditional contactAdditional = null;
            // The contact JSON is parsed once here and the result is handed to both Fill helpers;
            // an empty or missing JSON leaves it null.
            if (!string.IsNullOrEmpty(contact?.Json))
                contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
            // The profile sections are built before the filter is checked, so an invalid filter
            // still throws after this work.
            var result = new FullUserInfoModel {
                UserId = user.Id,
                GeneralInformation = FillGeneralInfo(user, contact, contactAdditional),
                AdditionalInformation = FillAdditionalInfo(userId, user, contact, contactAdditional)
            };
            // A missing query filter is replaced by a new instance so that the checks below can
            // read its properties without null tests.
            filter ??= new Storage.Server.Controllers.Models.V2.UserInfo.ConnectionFilter();
            // Offset must be non-negative, and Limit, when given, must lie between 1 and 500.
            // Source and Platform must be defined enum values. Protocol may only use the low three
            // bits: 5 passes, 8 fails because 8 & ~7 is non-zero.
            if (!ModelState.IsValid || filter.Offset < 0 || (filter.Limit.HasValue && (filter.Limit.Value < 1 || filter.Limit.Value > 500))
                || (filter.Source.HasValue && !Enum.IsDefined(typeof(AccessTokenSource), filter.Source.Value))
                || (filter.Platform.HasValue && !Enum.IsDefined(typeof(DeviceKindType), filter.Platform.Value))
                || (filter.Protocol.HasValue && ((int)filter.Protocol.Value & ~7) != 0))
                throw new ApiException(ApiStatusCode.BadRequest, UserInfoErrorCode.ServerError, "Некорректные фильтры подключений");
            // Sessions are listed for the caller's own card or for holders of users.sessions.read.
            // Otherwise ActiveConnections and ActiveConnectionsTotal are left unset.
            var canSeeSessions = currentUser.Id == user.Id || _userPermissionService.HasPermission(currentUser, "users.sessions.read");
            if (canSeeSessions) {
                // The caller's own token is resolved so the mapper can compare each connection's
                // token against it.
                var currentToken = ConnectionModelMapper.ResolveCurrentToken(_accessTokenRepository, CurrentIdentity.AccessToken);
                // Source is filtered in the repository, while Platform and Protocol are filtered
                // in memory after mapping. A Protocol of None matches only connections with no
                // protocols. Any other value matches a shared flag, so a filter of 3 matches a
                // connection with protocols 2.
                var connections = _connectionRepository.GetActiveConnections(userId, filter.Source)
                    .Select(x => ConnectionModelMapper.Map(x.Token, currentToken, x.Device, x.StartedAt, x.AbsoluteExpiresAt))
                    .Where(x => !filter.Platform.HasValue || x.Platform == filter.Platform.Value)
                    .Where(x => !filter.Protocol.HasValue || (filter.Protocol.Value == ConnectionProtocol.None ? x.Protocols == ConnectionProtocol.None : (x.Protocols & filter.Protocol.Value) != 0))
                    .ToList();
                // The total is counted after filtering and before paging. With 12 matches, Offset
                // 10 and Limit 5, the total is 12 and the page holds 2 items.
                result.ActiveConnectionsTotal = connections.Count;
                var page = connections.Skip(filter.Offset);
                result.ActiveConnections = (filter.Limit.HasValue ? page.Take(filter.Limit.Value) : page).ToList();
            }
            // Metrics are fetched with CurrentUser.Culture, while the quota name below is
            // localized with the re-resolved caller's culture.
            var userMetricsSummary = _userQuotaService.GetUserMetrics(userId, user.CustomerId, CurrentUser.Culture);
            // The same percentage fills both FillProcentage and FillPercentage. A missing quota
            // gives Id and QuotaSize of 0.
            var usedPercentage = userMetricsSummary.GetUsedPercentage();
            var fillPercent = new StorageQuotaModel {
                Id = userMetricsSummary.Quota?.Id ?? 0,
                QuotaName = userMetricsSummary.Quota.GetLocalizedName(currentUser.Culture),
                QuotaSize = userMetricsSummary.Quota?.Size ?? 0,
                UsingQuotaSize = userMetricsSummary.Metrics.UsedMemory,
                FillProcentage = usedPercentage,
                FillPercentage = usedPercentage
            };
            result.DataStorageQuota = fillPercent;
            var userEmails = _userEmailService.GetUserEmails(user, false);
            result.LinkedEmails = userEmails.Select(x => x.MapUserEmailShortInfo()).ToList();
            // Permission codes are returned only when the caller views their own card.
            if (user.Id == currentUser.Id) {
                result.Permissions = _userPermissionService.GetPermissionCodes(currentUser);
            }
            return Ok(result);
        }
        /// <summary>
        /// Обновление информации о пользователе
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("Update")]
        [RequiresResolvedPermission(typeof(UserInfoUpdatePermissionResolver))]
        public IActionResult Update([FromBody] Storage.Server.Controllers.Models.V2.UserInfo.FullUserInfoModel request) {
            // A missing or unreadable body yields a 400 before any lookup.
            if (request == null)
                return BadRequest("Request can not be null");
            // Only a missing user is rejected here; the Delete status test from Get is not
            // repeated.
            var user = _userRepository.Get(request.UserId);
            if (user == null)
                return BadRequest("User not found");
            var currentUser = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
            if (currentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
                throw new ApiException(ApiStatusCode.Error, UserInfoErrorCode.NoRights, "NoRights");
            // Someone who is not a super admin may not edit another user who is one. Self-edits
            // skip this check.
            if (currentUser.Id != user.Id && !currentUser.IsSuperAdmin() && user.IsSuperAdmin())
                throw new ApiException(ApiStatusCode.Error, UserInfoErrorCode.DiffSubdivErr, "NoRights");
            // Moving a user to another customer needs scope access to the destination customer
            // too, checked with the id cast to int.
            var newCustomerId = request.GeneralInformation?.Customer?.Id;
            if (newCustomerId.HasValue && newCustomerId.Value != user.CustomerId
                && !_customerScopeAccessService.HasAccess(currentUser, (int)newCustomerId.Value))
                throw new ApiException(ApiStatusCode.Error, UserInfoErrorCode.NoRights, "NoRights");
            // A non-empty email that ParseEmail rejects fails the request. A null or empty email
            // passes and later falls back to the stored email in MapUpdateProfile.
            if (!string.IsNullOrEmpty(request.GeneralInformation?.Email)
                && string.IsNullOrEmpty(request.GeneralInformation?.Email.ParseEmail()))
                throw new ApiException(ApiStatusCode.BadRequest, "Email not valid");
            // UpdateUserInfo returns false only when the profile update fails, which gives an
            // empty 400 response.
            if (!UpdateUserInfo(request, user, currentUser))
                return BadRequest();
            return Ok();
        }
        /// <summary>
        /// Computes every change flag from the request and stored state before writing anything. It
        /// then applies the profile update, the permission-level changes, the linked-email change
        /// and the bus message in that order. A failed profile update returns false and skips all
        /// later steps.
        /// </summary>
        private bool UpdateUserInfo(FullUserInfoModel request, User user, User actualCurrentUser) {
            var oldUser = user;
            // True when editing someone else. Status, roles, quota and positions are applied only
            // in that case, so self-edits never change them.
            var hasPermissionChanges = actualCurrentUser.Id != request.UserId;
            var profile = MapUpdateProfile(request, user);
            // Only the first stored email and the first requested email are considered.
            var currentUserEmail = _userEmailService.GetUserEmails(user, false).FirstOrDefault();
            // A null LinkedEmails leaves emails untouched, while an empty list means the existing
            // email should be removed.
            var linkedEmailsProvided = request.LinkedEmails != null;
            var newLinkedEmail = request.LinkedEmails?.FirstOrDefault();
            var hasContactInfoChanges = HasInfoChanges(request, user);
            var hasCredentialsChanges = HasCredentialsChanges(request, user);
            var hasFilialChanges = HasFilialChanges(request, user);
            var hasStatusChanges = request.GeneralInformation != null && request.GeneralInformation.Status != user.Status;
            var shouldUpdateRoles = hasPermissionChanges && HasRolesChanges(request, user);
            var shouldUpdateQuota = hasPermissionChanges && HasQuotaChanges(request, user);
            var shouldUpdatePositions = hasPermissionChanges && HasPositionsChanges(request, user);
            // Delete happens when a list was sent without a first entry while the user has an
            // email. Create happens when the first entry has Id 0. A first entry with a non-zero
            // Id changes nothing.
            var shouldDeleteEmail = linkedEmailsProvided && currentUserEmail != null && newLinkedEmail == null;
            var shouldCreateEmail = linkedEmailsProvided && newLinkedEmail != null && newLinkedEmail.Id == 0;
            // The profile data wraps the mapped profile, the stored user and the server URL from
            // GetServerUrl for the user manager.
            var profileData = new UpdateProfileData {
                NewProfile = profile,
                User = oldUser,
                UrlServerName = GetServerUrl(),
                IsCheckPassword = true,
                AllowPrivilegedChanges = true
            };
            // Status copied by the mapper is overwritten here only for non-self edits. For self
            // edits the profile keeps the stored status from MapUpdateProfile.
            if (hasPermissionChanges) {
                if (hasStatusChanges)
                    profileData.NewProfile.Status = request.GeneralInformation.Status;
            }
            // UpdateProfile runs only if contact, credential, customer or status flags are set.
            // Its false result stops the method before roles, quota, positions, email and the bus
            // message.
            if ((hasContactInfoChanges || hasCredentialsChanges || hasFilialChanges || hasStatusChanges) && !_userManager.UpdateProfile(profileData))
                return false;
            if (hasPermissionChanges) {
                // The role set is replaced with the requested ids. Their order does not matter,
                // because HasRolesChanges compared sorted lists.
                if (shouldUpdateRoles)
                    _roleService.UpdateRoles(request.GeneralInformation.Roles.Select(x => x.Id).ToArray(), oldUser, actualCurrentUser);
                if (shouldUpdateQuota)
                    _userQuotaService.SetUserQuota(request.UserId, request.DataStorageQuota.Id);
                if (shouldUpdatePositions) {
                    // Each requested position is rebuilt with UserId set to the edited user's id,
                    // keeping its Id, ParentUserId and Position.
                    var positions = request.GeneralInformation.Positions.Select(x => new UserPositionItem() {
                        Id = x.Id,
                        UserId = request.UserId,
                        ParentUserId = x.ParentUserId,
                        Position = x.Position
                    }).ToArray();
                    _userPositionsService.UpdatePositions(positions, request.UserId);
                }
            }
            // Delete and create exclude each other, and delete is checked first; it removes the
            // stored email by its id.
            if (shouldDeleteEmail) {
                _userEmailService.DeleteUserEmail(currentUserEmail.Id, actualCurrentUser);
            } else if (shouldCreateEmail) {
                // A new email without a mail server throws. By this point the profile, role, quota
                // and position calls have already been made.
                if (newLinkedEmail.EmailServer == null)
                    throw new ApiException(ApiStatusCode.BadRequest, UserInfoErrorCode.ServerError, "EmailServer");
                // The request's email entry is also stamped with the edited user's id before the
                // entity is built.
                newLinkedEmail.UserId = request.UserId;
                var userEmail = new UserEmail {
                    Email = newLinkedEmail.Email,
                    Password = newLinkedEmail.Password,
                    Login = newLinkedEmail.Login,
                    UserId = request.UserId,
                    EmailServer = new EmailServer {
                        Id = newLinkedEmail.EmailServer.Id
                    }
                };
                _emailService.SaveExists(userEmail, actualCurrentUser, true);
            }
            // Published on every successful call, even when no flag was set. It carries the mapped
            // profile and the User instance passed in.
            _bus.Publish(new UpdateProfileMessage { NewProfile = profile, User = oldUser });
            return true;
        }
        /// <summary>
        /// Null and empty strings count as equal through IsChanged. BirthDate and Gender are
        /// compared directly, so a request Gender of 0 differs from a stored non-zero gender.
        /// </summary>
        private static bool HasInfoChanges(FullUserInfoModel request, User user) {
            var generalInformation = request.GeneralInformation;
            var additionalInformation = request.AdditionalInformation;
            var contact = user.Contact;
            ContactAdditional contactAdditional = null;
            if (!string.IsNullOrEmpty(contact?.Json))
                contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
            // && binds tighter than ||, so each section's null test guards only its own group of
            // comparisons. An absent section counts as unchanged.
            return generalInformation != null
                && (IsChanged(generalInformation.FirstName, contact?.FirstName)
                    || IsChanged(generalInformation.Surname, contact?.Surname)
                    || IsChanged(generalInformation.MiddleName, contact?.MiddleName)
                    || IsChanged(generalInformation.MobilePhone, contact?.PhoneNumber))
                || additionalInformation != null
                && (IsChanged(additionalInformation.InternetAddress, contactAdditional?.Profile)
                    || IsChanged(additionalInformation.PhoneNumber, contactAdditional?.AdditionalPhoneNumber)
                    || IsChanged(additionalInformation.PostIndex, contactAdditional?.PostIndex)
                    || IsChanged(additionalInformation.Country, contactAdditional?.Country)
                    || additionalInformation.BirthDate != contact?.BirthDate
                    || additionalInformation.Gender != (int)user.Gender
                    || IsChanged(additionalInformation.FullAddress?.Name, contact?.Address));
        }
        /// <summary>
        /// Without GeneralInformation nothing can change. Otherwise a different email or login
        /// counts as a credentials change.
        /// </summary>
        private static bool HasCredentialsChanges(FullUserInfoModel request, User user) {
            if (request.GeneralInformation == null)
                return false;
            var contact = user.Contact;
            return IsChanged(request.GeneralInformation.Email, contact?.Email)
                || IsChanged(request.GeneralInformation.Login, contact?.Login);
        }
        /// <summary>
        /// Only a customer id that is sent and differs from the stored one counts as a change.
        /// </summary>
        private static bool HasFilialChanges(FullUserInfoModel request, User user) {
            var requestedCustomerId = request.GeneralInformation?.Customer?.Id;
            return requestedCustomerId.HasValue && requestedCustomerId.Value != user.CustomerId;
        }
        /// <summary>
        /// Role ids are compared as sorted lists, so [2,1] equals [1,2] but [1,1] differs from [1].
        /// A null role list means no change.
        /// </summary>
        private bool HasRolesChanges(FullUserInfoModel request, User user) {
            if (request.GeneralInformation?.Roles == null)
                return false;
            var requestRoleIds = request.GeneralInformation.Roles.Select(x => x.Id).OrderBy(x => x).ToList();
            var currentRoleIds = _roleService.GetByUser(user).Select(x => x.Id).OrderBy(x => x).ToList();
            return !requestRoleIds.SequenceEqual(currentRoleIds);
        }
        /// <summary>
        /// Positions are compared as sorted (Id, ParentUserId, Position) tuples. A null list means
        /// no change, while an empty list against stored positions is a change.
        /// </summary>
        private bool HasPositionsChanges(FullUserInfoModel request, User user) {
            if (request.GeneralInformation?.Positions == null)
                return false;
            var requestedPositions = request.GeneralInformation.Positions
                .Select(x => (x.Id, x.ParentUserId, x.Position))
                .OrderBy(x => x.Id)
                .ThenBy(x => x.ParentUserId)
                .ThenBy(x => x.Position)
                .ToList();
            var currentPositions = _userPositionsService.GetPositions(new[] { user.Id })
                .SelectMany(x => x.Value)
                .Select(x => (x.Id, x.ParentUserId, x.Position))
                .OrderBy(x => x.Id)
                .ThenBy(x => x.ParentUserId)
                .ThenBy(x => x.Position)
                .ToList();
            // Lists of different length differ at once. Otherwise both sorted lists are compared
            // index by index.
            return requestedPositions.Count != currentPositions.Count
                || requestedPositions.Where((position, index) => !position.Equals(currentPositions[index])).Any();
        }
        /// <summary>
        /// A missing quota in the request means no change. A user with no stored quota counts as
        /// quota 0, so a request Id of 0 is then no change.
        /// </summary>
        private bool HasQuotaChanges(FullUserInfoModel request, User user) {
            if (request.DataStorageQuota == null)
                return false;
            var currentQuotaId = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId)?.Quota?.Id ?? 0;
            return request.DataStorageQuota.Id != currentQuotaId;
        }
        /// <summary>
        /// Ordinal comparison with null treated as empty, so IsChanged(null, "") is false and
        /// IsChanged("a", "A") is true.
        /// </summary>
        private static bool IsChanged(string newValue, string oldValue) =>
            !string.Equals(newValue ?? string.Empty, oldValue ?? string.Empty, StringComparison.Ordinal);
        /// <summary>
        /// Маппинг из модели в устаревший объект
        /// </summary>
        /// <param name="user"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        private static UpdateProfileRequest MapUpdateProfile(FullUserInfoModel user, User currentUser) {
            // A null request maps to null.
            if (user == null)
                return null;
            var contact = currentUser.Contact;
            ContactAdditional contactAdditional = null;
            if (!string.IsNullOrEmpty(contact?.Json))
                contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
            var generalInformation = user.GeneralInformation;
            var additionalInformation = user.AdditionalInformation;
            var addressInfo = additionalInformation?.FullAddress;
            // Each field takes the request value and falls back to the stored one only when the
            // request value is null, so an empty string is passed through. Status always takes the
            // stored value. FullAddress has no fallback. Gender comes from AdditionalInformation
            // whenever that section is present.
            return new UpdateProfileRequest {
                FirstName = generalInformation?.FirstName ?? contact?.FirstName,
                Surname = generalInformation?.Surname ?? contact?.Surname,
                MiddleName = generalInformation?.MiddleName ?? contact?.MiddleName,
                Email = generalInformation?.Email ?? contact?.Email,
                BirthDate = (additionalInformation?.BirthDate) ?? contact?.BirthDate,
                FullAddress = addressInfo?.Id,
                Profile = additionalInformation?.InternetAddress ?? contactAdditional?.Profile,
                PhoneNumber = generalInformation?.MobilePhone ?? contact?.PhoneNumber,
                AdditionalPhoneNumber = additionalInformation?.PhoneNumber ?? contactAdditional?.AdditionalPhoneNumber,
                Gender = (additionalInformation != null)
                    ? (Gender)additionalInformation.Gender  // > Общая модель FullUserInfoModel свойство Gender имеет значение int - отсюда приведение 
                    : currentUser.Gender,
                PostIndex = additionalInformation?.PostIndex ?? contactAdditional?.PostIndex,
                Country = additionalInformation?.Country ?? contactAdditional?.Country,
                Login = generalInformation?.Login ?? contact?.Login,
                Status = currentUser.Status,
                CustomerId = (int?)generalInformation?.Customer?.Id ?? currentUser.CustomerId,
                Address = addressInfo?.Name ?? contact?.Address
            };
        }
        /// <summary>
        /// LastVisit comes from the token repository's last login. FullAddress always has Id 0 and
        /// an empty name when the contact has no address.
        /// </summary>
        private UserAdditionalInfoModel FillAdditionalInfo(long userId, User user, Contact contact, ContactAdditional contactAdditional) {
            var additionalInfo = new UserAdditionalInfoModel {
                BirthDate = contact?.BirthDate,
                DateOfCreate = user.DateOfCreate,
                LastVisit = _tokenRepository.GetLastUserLogin(userId),
                Gender = (int)user.Gender,
                FullAddress = new ItemModel {
                    Id = 0,
                    Name = !string.IsNullOrEmpty(contact?.Address)
                        ? contact.Address
                        : ""
                }
            };
            // The JSON extras fill the phone, internet address, postcode and country only when the
            // contact has JSON. That JSON is parsed again here, and without it these fields stay
            // unset.
            if (contactAdditional != null && contact?.Json != null) {
                var contactAdditionalData = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
                additionalInfo.PhoneNumber = contactAdditionalData?.AdditionalPhoneNumber;
                additionalInfo.InternetAddress = contactAdditionalData?.Profile;
                additionalInfo.PostIndex = contactAdditionalData?.PostIndex;
                additionalInfo.Country = contactAdditionalData?.Country;
            }
            return additionalInfo;
        }
        /// <summary>
        /// Builds the general section from the contact, adding customer, avatar, positions, roles,
        /// reset link and LDAP identifier from their services.
        /// </summary>
        private UserGeneralInformationModel FillGeneralInfo(User user, Contact contact, ContactAdditional contactAdditional) {
            var generalInfo = new UserGeneralInformationModel {
                FirstName = contact?.FirstName,
                Surname = contact?.Surname,
                MiddleName = contact?.MiddleName,
                Email = contact?.Email,
                IsConfirmed = contact?.IsConfirmed ?? false,
                Login = contact?.Login,
                MobilePhone = contact?.PhoneNumber,
                Status = user.Status,
                // Загрузка из контакта
                InternetAddress = contactAdditional?.Profile ?? ""
            };
            // Customer is left unset when no customer is found for the user's CustomerId.
            var subDivision = _customersService.GetById(user.CustomerId);
            if (subDivision != null) {
                generalInfo.Customer = new CatalogValue {
                    Id = subDivision.Id,
                    Name = subDivision.Title
                };
            }
            // An avatar URL is given only when the user flag is set and the avatar manager returns
            // info for that user.
            if (user.HasAvatar && _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.User).FirstOrDefault() != null) {
                generalInfo.Avatar = UrlsHelper.GetAvatarUrl(user.Id, GetServerUrl(), string.Empty);
            }
            var userPositions = _userPositionsService.GetPositions(new[] { user.Id });
            // With no stored positions an empty list is returned instead of null; each position
            // also carries the parent user's name.
            generalInfo.Positions = userPositions.FastAny() 
                ? userPositions.SelectMany(x => x.Value).Select(x => new PositionInfoModel {
                        Id = x.Id,
                        ParentUserId = x.ParentUserId,
                        Position = x.Position,
                        ParentUserName = x.ParentUserIdName
                    }).ToList()
                : new List<PositionInfoModel>(0);
            var roles = _roleService.GetByUser(user);
            // A null role result becomes an empty list.
            generalInfo.Roles = roles != null ? roles.Select(x => new CatalogValue {
                    Id = x.Id,
                    Name = x.Name
                }).ToList()
                : new List<CatalogValue>(0);
            generalInfo.ResetPasswordUrl = _emailNotifyService.GetResetPasswordByUserLink(user);
            // LDAP users expose their contact login as LdapIdentifier; other user types leave it
            // unset.
            if (user.Type == UserType.LdapUser) {
                generalInfo.LdapIdentifier = contact?.Login;
            }
            return generalInfo;
        }
        /// <summary>
        /// Reads the SiteUrl setting through GetDefault, passing the request host as the second
        /// argument. It is used for avatar URLs and the profile update.
        /// </summary>
        private string GetServerUrl() => _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent());
    }
}
