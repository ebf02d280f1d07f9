/*
 * Manages user accounts: lookup, search, access checks, saving users together with their contacts,
 * status and customer changes, and turning users into response objects whose level of detail
 * depends on who is looking. Reads go to the user repository, in some methods through in-memory
 * caches that the service creates and owns. Writes that change cached data call ResetCache so the
 * next read goes back to the repository. Write paths also trigger side effects in combinations
 * that differ per method: a contact-indexing message on the queue, an export of the user to
 * another system, and federation change notifications. When a user is saved with a contact, the
 * contact is resolved and saved first so the user can take its Id and Jid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DevGroup.ExternalSorting.Common;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Chats;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Entities;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Users
{
    /// <summary>
    /// Implements IDisposable because it creates its three caches itself; the services passed to
    /// the constructor are only used, never disposed.
    /// </summary>
    public sealed class UserService : IUserService, IDisposable
    {
        private readonly IContactService _contactService;
        private readonly ISecuritySettings _securitySettings;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _mqService;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly ICalendarRepository _calendarRepository;
        private readonly ICustomersService _customersService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IUserQuotaService _userQuotaService;
        /// <summary>
        /// Short chat views keyed by user id, filled by MapToShort and cleared per user by
        /// ResetCache.
        /// </summary>
        private readonly ICache<long, ChatUserShort> _cacheUserCache;
        /// <summary>
        /// Full users keyed by id, read by Get(id, true) and GetByIds and cleared per user by
        /// ResetCache.
        /// </summary>
        private readonly ICache<long, User> _cacheUser;
        /// <summary>
        /// Within this class this cache is only ever cleared, and the whole of it at once, when
        /// users are deleted.
        /// </summary>
        private readonly ICache<string, User> _cacheUserJid;
        private readonly IAvatarManager _avatarManager;
        private readonly IRoleService _roleService;
        private readonly IExportUserOtherSystemService _exportUserOtherSystemService;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IFederationChangeNotifier _federationChangeNotifier;

        /// <summary>
        /// Snapshot of the setting taken once in the constructor; false when no settings object was
        /// given.
        /// </summary>
        private readonly bool _canLikeSearch;
        /// <summary>
        /// Passed as the entry lifetime only by Get(id, true); GetByIds and MapToShort store
        /// entries without it.
        /// </summary>
        private readonly int USER_CACHE_LIFETIME = 60;

        public UserService(IContactService contactService, IUserRepository userRepository, IRabbitMqService mqService,
            ISecuritySettings securitySettings, IDocumentDirectoryRepository documentDirectoryRepository,
            IConfirmRequestsRepository confirmRequestsRepository, ICalendarRepository calendarRepository,
            ICustomersService customersService, ICustomerScopeAccessService customerScopeAccessService,
            IUserQuotaService userQuotaService, IAvatarManager avatarManager,
            IRoleService roleService, IExportUserOtherSystemService exportUserOtherSystemService,
            IAccessTokenRepository accessTokenRepository, IUserPositionsService userPositionsService,
            IFederationChangeNotifier federationChangeNotifier)
        {
            _contactService = contactService;
            _securitySettings = securitySettings;
            _documentDirectoryRepository = documentDirectoryRepository;
            _userRepository = userRepository;
            _mqService = mqService;
            _confirmRequestsRepository = confirmRequestsRepository;
            _calendarRepository = calendarRepository;
            // The caches are built here rather than injected, so each UserService instance has its
            // own copies, and Dispose releases them.
            _cacheUserCache = new Cache<long, ChatUserShort>(600);
            _cacheUser = new Cache<long, User>(600);
            _cacheUserJid = new Cache<string, User>(600);
            _canLikeSearch = securitySettings?.CanLikeSearch == true;
            _customersService = customersService;
            _customerScopeAccessService = customerScopeAccessService;
            _userQuotaService = userQuotaService;
            _avatarManager = avatarManager;
            _roleService = roleService;
            _exportUserOtherSystemService = exportUserOtherSystemService;
            _accessTokenRepository = accessTokenRepository;
            _userPositionsService = userPositionsService;
            _federationChangeNotifier = federationChangeNotifier;
        }

        /// <summary>
        ///     Поиск контактов
        /// </summary>
        public List<object> Search(UserListConditions request, User currentUser)
        {
            // Both arguments are required; request is also changed by this method, since
            // CanLikeSearch and a zero Count are overwritten.
            ArgumentNullException.ThrowIfNull(currentUser);
            ArgumentNullException.ThrowIfNull(request);
            request.CanLikeSearch = _canLikeSearch;
            // A Count of 0 means the caller gave no page size, so 20 is used instead.
            if (request.Count == 0)
            {
                request.Count = 20;
            }

            // The first query only decides which users match; their ids are then used to reload
            // full records through GetByIds.
            var users = _userRepository.Get(request);

            var result = new List<object>();
            User[] userCollection = users as User[] ?? users.ToArray();

            // With no matches the empty result list is returned as it is.
            if (userCollection.FastAny())
            {
                var userIds = userCollection.Select(x => x.Id).ToList();
                users = _userRepository.GetByIds(userIds);

                // Admins get the richer MapShort view, which includes pending confirm requests and
                // the user's customer. This branch makes two repository or service calls per user.
                if (_customersService.IsAdmin(currentUser.Roles, currentUser.CustomerId))
                {
                    foreach (User user in users)
                    {
                        IEnumerable<NotApproved> requests = _confirmRequestsRepository.GetByUserId(user.Id);

                        Customer customer = _customersService.GetById(user.CustomerId);
                        // The customer may come from a cache, so children are removed from a copy
                        // rather than from the customer object itself.
                        if (request.WithoutCustomerChildren)
                        {
                            customer = CopyWithoutChildren(customer);
                        }

                        var mapping = UserExtensions.MapShort(user, requests, customer);
                        result.Add(mapping);
                    }
                }
                else
                {
                    // Non-admins get the Map view; passing null customerIds means no user is
                    // downgraded to External here.
                    result = MapUser(users, true, null);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for null input. Only the listed properties are copied, so Children and any
        /// other unlisted property keep their default values on the copy.
        /// </summary>
        private static Customer CopyWithoutChildren(Customer customer)
        {
            // Просто копируем, а не мутируем, потому что объекты в кеше
            return customer == null
                ? null
                : new Customer
                {
                    Id = customer.Id,
                    Status = customer.Status,
                    Title = customer.Title,
                    Company = customer.Company,
                    Description = customer.Description,
                    CreatedAt = customer.CreatedAt,
                    ParentId = customer.ParentId,
                    ParentName = customer.ParentName,
                    AuthType = customer.AuthType,
                    IsParentSettings = customer.IsParentSettings,
                    OwnerId = customer.OwnerId,
                    Alias = customer.Alias,
                    Domain = customer.Domain,
                    IsRoot = customer.IsRoot,
                    RealmId = customer.RealmId,
                    Culture = customer.Culture
                };
        }

        /// <summary>
        ///     Маппинг групп пользователей
        /// </summary>
        private List<object> MapUser(IEnumerable<User> users, bool isAuthorized, List<int> customerIds)
        {
            // Output order follows the input order, one mapped object per user.
            var result = new List<object>();
            foreach (User user in users)
            {
                result.Add(Map(user, isAuthorized, customerIds));
            }
            return result;
        }

        public List<ShortUser> GetUsers(GetUserRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Returns whatever the repository gives for the requested customer ids, with no
            // caching or mapping.
            return _userRepository.GetUsersByCustomers(request.CustomerIds);
        }

        public User TryFound(string login, string email = null, string phone = null)
        {
            // With no criteria at all the repository is not queried.
            if (login == null && email == null && phone == null)
            {
                return null;
            }
            var user = _userRepository.TryFound(login, email, phone);
            // When several users match, only the first returned one is used.
            return user?.FirstOrDefault();
        }

        public bool CanAccess(User user, User currentUser, AccessType accessTypes)
        {
            ArgumentNullException.ThrowIfNull(currentUser);
            ArgumentNullException.ThrowIfNull(user);

            // The checks run from cheapest to widest: the user themselves, then customer scope
            // access, then the per-access-type rules.
            if (user.Id == currentUser.Id)
            {
                return true;
            }
            if (_customerScopeAccessService.HasAccess(currentUser, user.CustomerId))
            {
                return true;
            }
            // Read access to a user from another scope needs both security settings enabled and
            // the user's customer among the customers available to the current user.
            if (accessTypes == AccessType.R)
            {
                if (_securitySettings.CanLikeSearch && _securitySettings.CanAccessProfile &&
                    _customersService.GetAvailableCustomers(currentUser).Contains(user.CustomerId))
                {
                    return true;
                }
            }
            else if (accessTypes == AccessType.N)
            {
                // For AccessType.N only a super admin may reach another super admin; any other
                // pair is refused.
                if (user.IsSuperAdmin() && currentUser.IsSuperAdmin())
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public void UpdateAvatar(long userId, long? imageId)
        {
            // Persists the avatar change first so the export, which rereads the user, sees the new
            // value.
            _userRepository.UpdateAvatar(userId, imageId);
            ExportOtherSystem(userId);
            _federationChangeNotifier.UserUpdated(userId);
        }

        public void UpdateAvatar(User user, long? imageId)
        {
            ArgumentNullException.ThrowIfNull(user);

            // Unlike the id overload, this one also clears the linked contact's avatar when the
            // image is removed.
            _userRepository.UpdateAvatar(user.Id, imageId);

            // Сбрасываем аватар в контакте, если его удалили у пользователя
            if (user.ContactId != null && imageId == null)
            {
                _contactService.UpdateAvatar(user.ContactId.Value, null);
            }

            ExportOtherSystem(user.Id);
            _federationChangeNotifier.UserUpdated(user.Id);
        }

        /// <summary>
        ///     Экспорт в другую систему
        /// </summary>
        private void ExportOtherSystem(long userId)
        {
            // Rereads the user from the repository so the export carries the stored state; if the
            // user no longer exists nothing is sent.
            User user = _userRepository.Get(userId);
            if (user != null)
            {
                _exportUserOtherSystemService.SendUsers([user]);
            }
        }

        public User GetByEmail(string login)
        {
            // Looks up by email only; despite the parameter name no login lookup is done.
            return _userRepository.GetByEmail(login);
        }

        public ICollection<User> GetByLoginsOrEmails(ICollection<string> values)
        {
            return _userRepository.GetByLoginsOrEmails(values);
        }

        public User Get(long id, bool useCache = false)
        {
            // Without the cache flag the repository result is returned as it is, whatever the
            // user's status.
            if (!useCache)
            {
                return _userRepository.Get(id);
            }

            // On a cache miss only users with status Ok are cached and returned; any other status,
            // or a missing user, gives null here.
            if (!_cacheUser.TryGetValue(id, out User result))
            {
                User userFromRepo = _userRepository.Get(id);
                if (userFromRepo != null && userFromRepo.Status == UserStatus.Ok)
                {
                    result = userFromRepo;
                    _cacheUser.SetValue(id, result, USER_CACHE_LIFETIME);
                }
            }

            return result;
        }

        public DateTime? GetMaxDate()
        {
            return _userRepository.GetMaxDate();
        }

        public User Get(string login)
        {
            // Tries the value as a login first and falls back to treating it as an email.
            return _userRepository.Get(login) ?? _userRepository.GetByEmail(login);
        }

        public object Map(User user, bool isAuthorized, List<int> customerIds)
        {
            // The isAuthorized argument is not passed on; this overload always maps with the
            // Includes flag.
            return Map(user, MappingUserFlags.Includes, customerIds);
        }

        /// <summary>
        /// Маппит пользователя
        /// </summary>
        /// <param name="user">пользователь для маппинга</param>
        /// <param name="flags">флаги маппинга</param>
        /// <param name="customerIds">список аккаунтов к которому текущий пользователь имеет доступ</param>
        /// <returns>замапленный контакт</returns>
        public object Map(User user, MappingUserFlags flags, List<int> customerIds)
        {
            // This method may change user.Type on the object passed in, so callers see that change
            // afterwards.
            ArgumentNullException.ThrowIfNull(user);
            // Если передали список аккаунтов, а текущий пользователь не мы в нем
            // то показываем ограниченную информацию
            if (customerIds != null && !customerIds.Contains(user.CustomerId) && user.Type != UserType.Robot)
            {
                user.Type = UserType.External;
            }

            // Type decides first: Robot and External users never reach the full view, whatever
            // flags are set.
            switch (user.Type)
            {
                case UserType.Robot:
                    {
                        return GetShortUserData(user);
                    }
                case UserType.External:
                    {
                        // For External users the document server view is used with a masked email.
                        if (flags.HasFlag(MappingUserFlags.IsDocumentServer))
                        {
                            return GetDocumentServerUserData(user, isProtected: true);
                        }
                        return GetProtectedUserData(user);
                    }
            }

            // Without the Includes flag even regular users get only the short view.
            if (!flags.HasFlag(MappingUserFlags.Includes))
            {
                return GetShortUserData(user);
            }

            // The document server view for regular users keeps the email unmasked.
            if (flags.HasFlag(MappingUserFlags.IsDocumentServer))
            {
                return GetDocumentServerUserData(user);
            }

            // tokenAvatar stays an empty string when the user has no avatar, but becomes null when
            // the user has one and no avatar record is found.
            string tokenAvatar = string.Empty;
            if (user.HasAvatar)
            {
                bool exists = _avatarManager.GetAvatarsInfo([user.Id], AvatarType.User).FirstOrDefault() != null;
                tokenAvatar = exists ? UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token) : null;
            }
            var contact = user.Contact;
            string firstName = contact?.FirstName;
            string fullName = contact?.GetFullName() ?? user.Name;

            return new
            {
                id = user.Id,
                name = fullName,
                jid = contact?.Jid,
                contact_id = user.ContactId,
                type = user.Type,
                first_name = firstName,
                surname = contact?.Surname,
                middle_name = contact?.MiddleName,
                email = user.Email,
                tokenAvatar,
                user.Status
            };
        }

        /// <summary>
        /// The first name is reduced to an initial, for example "Anna" becomes "A."; if there is no
        /// first name the short name is used. The middle name is always sent as an empty string.
        /// </summary>
        private static object GetShortUserData(User user)
        {
            Contact contact = user.Contact;
            string firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }
            string shortName = contact?.GetShortName();
            return new
            {
                id = user.Id,
                name = shortName,
                jid = contact?.Jid,
                first_name = firstName ?? shortName,
                contact_id = user.ContactId,
                surname = contact?.Surname,
                middle_name = string.Empty
            };
        }

        /// <summary>
        /// Like the short view, but it also includes an avatar token and an email with its local
        /// part masked.
        /// </summary>
        private object GetProtectedUserData(User user)
        {
            Contact contact = user.Contact;
            string firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }
            string shortName = contact?.GetShortName();

            string tokenAvatar = null;
            // An avatar token is only issued when the avatar manager actually returns metadata for
            // this user, not just when HasAvatar is set.
            if (user.HasAvatar)
            {
                bool exists = _avatarManager.GetAvatarsInfo([user.Id], AvatarType.User).FirstOrDefault() != null;
                if (exists)
                {
                    tokenAvatar = UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token);
                }
            }

            // The email comes from the contact, not from user.Email, so a user without a contact
            // has no email here.
            string email = contact?.Email;
            if (!string.IsNullOrWhiteSpace(email))
            {
                // Only values that contain at least one '@' are masked; anything else is returned
                // unchanged.
                string[] parts = email.Split("@");
                if (parts.Length > 1)
                {
                    var stringBuilder = new StringBuilder(40);
                    string emailPart = parts[0];
                    int length = emailPart.Length;
                    for (int i = 0; i < length; i++)
                    {
                        char ch = emailPart[i];
                        if (i < 2 || i >= length - 2)
                        {
                            stringBuilder.Append(ch);
                        }
                        else
                        {
                            stringBuilder.Append("*");
                        }
                    }
                    // parts[1] is used as the domain, so any text after a second '@' is left out.
                    email = $"{stringBuilder}@{parts[1]}";
                }
            }
            return new
            {
                id = user.Id,
                name = shortName,
                jid = contact?.Jid,
                first_name = firstName ?? shortName,
                contact_id = user.ContactId,
                surname = contact?.Surname,
                email,
                tokenAvatar
            };
        }

        /// <summary>
        /// Builds the view sent to the document server: no jid or first name, and an email that is
        /// never empty.
        /// </summary>
        private object GetDocumentServerUserData(User user, bool isProtected = false)
        {
            Contact contact = user.Contact;
            string firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }
            string shortName = contact?.GetShortName();

            string tokenAvatar = null;
            if (user.HasAvatar)
            {
                bool exists = _avatarManager.GetAvatarsInfo([user.Id], AvatarType.User).FirstOrDefault() != null;
                if (exists)
                {
                    tokenAvatar = UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token);
                }
            }

            string email = contact?.Email;
            // Masking uses the same rule as GetProtectedUserData and only applies when isProtected
            // is set.
            if (isProtected && !string.IsNullOrWhiteSpace(email))
            {
                string[] parts = email.Split("@");
                if (parts.Length > 1)
                {
                    var stringBuilder = new StringBuilder(40);
                    string emailPart = parts[0];
                    int length = emailPart.Length;
                    for (int i = 0; i < length; i++)
                    {
                        char ch = emailPart[i];
                        if (i < 2 || i >= length - 2)
                        {
                            stringBuilder.Append(ch);
                        }
                        else
                        {
                            stringBuilder.Append("*");
                        }
                    }
                    email = $"{stringBuilder}@{parts[1]}";
                }
            }
            // A missing email is replaced with a value built from the user id, for example id 42
            // gives "42@docs-local.example".
            if (string.IsNullOrWhiteSpace(email))
            {
                email = $"{user.Id}@docs-local.example";
            }
            return new
            {
                id = user.Id,
                name = shortName,
                contact_id = user.ContactId,
                surname = contact?.Surname,
                email,
                tokenAvatar
            };
        }

        public bool Save(User user)
        {
            // A null user is reported as not saved and triggers no side effects.
            if (user == null)
            {
                return false;
            }
            user.Login = user.Login.ToLowerInvariantLocal(); // Пользователь хранится в нижнем регистре
            bool result = false;

            // A positive Id means an existing user, so it is updated; otherwise it is inserted.
            if (user.Id > 0)
            {
                // The contact is saved even when the user update returns false.
                result = _userRepository.Update(user);
                // На обновление IDs будет 0, а значит не будут созданы новые контакты
                _contactService.Save([user.Contact]);
                // Federation is only told about writes that succeeded.
                if (result)
                {
                    _federationChangeNotifier.UserUpdated(user.Id);
                }
            }
            else
            {
                user.Contact.Login = user.Contact.Login;
                // New users need a non-null Contact, since it is dereferenced on this path.
                result = _userRepository.Add(user);
                if (result)
                {
                    _federationChangeNotifier.UserSaved(user.Id);
                }
            }

            // Indexing, export and the registration message are sent whether or not the save
            // succeeded, for both updates and inserts.
            NotifyAboutUser(user);

            return result;
        }

        private void NotifyAboutUser(User user)
        {
            // Each user gets its own indexing message, export call and registration message.
            _mqService.Publish(new IndexingContactMessage { Contacts = [user.Contact] });
            _exportUserOtherSystemService.SendUsers([user]);
            _mqService.Publish(new NewUserRegistrationMessage { UserId = user.Id });
        }

        /// <summary>
        ///     Отправляет аналитичные события для пользователей, создавшихся пакетом
        ///     (например, при импорте формата 005: пользователи уже существуют в БД из-за FK
        ///     fm_contact.user_id, нельзя переиспользовать Save, который умеет только INSERT).
        ///     Делает ровно то же самое, что <see cref="Save(User)"/> для новых пользователей,
        ///     но не трогает БД и репозиторий пользователей.
        /// </summary>
        public void NotifyImportedUsersCreated(IReadOnlyCollection<User> users)
        {
            // A null collection throws, and an empty one sends nothing.
            ArgumentNullException.ThrowIfNull(users);
            if (users.Count == 0)
            {
                return;
            }

            var list = users.ToList();
            // Indexing and export are sent once for the whole batch, while registration messages
            // are still sent one per user.
            _mqService.Publish(new IndexingContactMessage { Contacts = list.Select(x => x.Contact).ToList() });
            _exportUserOtherSystemService.SendUsers(list);
            foreach (User user in list)
            {
                _mqService.Publish(new NewUserRegistrationMessage { UserId = user.Id });
            }
        }

        public bool Update(User user)
        {
            if (user == null)
            {
                return false;
            }

            // The cache is only reset after a successful write, so a failed update leaves any
            // cached copy in place.
            bool result = _userRepository.Update(user);
            if (result)
            {
                ResetCache(user.Id);
            }
            // Indexing and export are sent even when the update fails; only the federation
            // notification depends on the result.
            _mqService.Publish(new IndexingContactMessage { Contacts = [user.Contact] });
            _exportUserOtherSystemService.SendUsers([user]);
            if (result)
            {
                _federationChangeNotifier.UserUpdated(user.Id);
            }
            return result;
        }

        /// <summary>
        /// Contacts are looked up in this order: by ContactId, then by treating the login as a
        /// phone number, then by email. The first match wins.
        /// </summary>
        public Tuple<Contact, User> SaveUsers(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var contacts = new List<Contact>();

            //ищем Contact по id или телефону
            Contact contact = null;
            User us = null;
            if (user.ContactId.HasValue)
            {
                contact = _contactService.GetById(user.ContactId.Value);
            }

            contact ??= _contactService.GetByPhone(user.Login);

            if (contact == null && !string.IsNullOrWhiteSpace(user.Email))
            {
                contact = _contactService.GetByEmail(user.Email);
            }
            // With no match, the caller's Contact, or a new one built from the user's fields, gets
            // a freshly issued Jid and is saved before the user.
            if (contact == null)
            {
                contact = user.Contact ?? new Contact
                {
                    Type = UserType.Undefined,
                    FullName = user.Name,
                    Login = user.Contact?.Login ?? user.Login,
                    PhoneNumber = user?.Contact?.PhoneNumber,
                    Email = user.Email ?? user?.Contact?.Email,
                    ExternalId = user.Email ?? user.Login
                };
                contact.Jid = _contactService.GetNewJidNumber();
                contacts.Add(contact);
                Save(contacts);
            }
            else if(contact.Id == 0)
            {
                contacts.Add(contact);
                Save(contacts);
            }

            // The user takes the contact's Id and Jid as they are after the saves above.
            user.ContactId = contact.Id;
            user.Jid = contact.Jid;
            if (Save(user))
            {
                us = user;
            }
            // A failed user save becomes an exception, so callers get either both objects or an
            // error.
            if (us == null)
            {
                throw new InvalidOperationException("User was not saved");
            }
            long userId = us.Id;
            // UserId is set on the returned contact object only; this method does not save the
            // contact again after that.
            contact.UserId = userId;
            ResetCache(userId);
            return Tuple.Create(contact, us);
        }

        /// <summary>
        /// Сбрасывает кеш пользователя
        /// </summary>
        /// <param name="userId">Идентификатор пользователя</param>
        public void ResetCache(long userId)
        {
            // Clears the role cache and both id-keyed caches. Entries are set to null, and
            // GetByIds and MapToShort treat null as a miss, so the next read refetches.
            _roleService.ResetUserCache(userId);
            _cacheUser.SetValue(userId, null);
            _cacheUserCache.SetValue(userId, null);
        }

        public List<User> GetByIds(List<long> ids, bool noCache = false)
        {
            // Null or empty input returns a new empty list without touching the cache or the
            // repository.
            if (ids == null || !ids.FastAny())
            {
                return new List<User>(0);
            }

            var resultFromCache = new List<User>(ids.Count);

            // Собираем значения из кеша
            var needFindFromRepo = new List<long>(ids.Count);
            // With noCache set, cached values are not read, but the values loaded from the
            // repository are still written back into the cache.
            if (!noCache)
            {
                foreach (long id in ids)
                {
                    User diffResult = _cacheUser[id];
                    if (diffResult == null)
                    {
                        needFindFromRepo.Add(id);
                    }
                    else
                    {
                        resultFromCache.Add(diffResult);
                    }
                }
            }
            else
            {
                needFindFromRepo.AddRange(ids);
            }

            if (needFindFromRepo.FastAny())
            {
                // Only the misses are queried. The result lists cached users first and then
                // repository users, so input order is not kept. For example ids [1, 2, 3] with
                // only 2 cached give 2 first, then 1 and 3 in repository order. Ids the repository
                // does not find are left out.
                List<User> fromRepo = _userRepository.GetByIds(needFindFromRepo);
                foreach (User user in fromRepo)
                {
                    // Stored without a lifetime, unlike Get(id, true), which passes
                    // USER_CACHE_LIFETIME.
                    _cacheUser.SetValue(user.Id, user);
                }

                resultFromCache.AddRange(fromRepo);
            }

            return resultFromCache;
        }

        public List<User> GetByContactIds(ICollection<long> ids, bool noCache = false)
        {
            // Always asks the repository; the noCache flag makes no difference here.
            return _userRepository.GetByContactId(ids);
        }


        public ChatUserShort MapToShort(User user, string host, bool withoutCustomerChildren)
        {
            var value = MapToShort(user, host);
            // Children are removed on a copy because the value may be the cached instance shared
            // with other callers.
            if (withoutCustomerChildren && value.Customer?.Children != null)
            {
                return value.WithCustomer(CopyWithoutChildren(value.Customer));
            }
            return value;
        }

        public ChatUserShort MapToShort(User user, string host)
        {
            ArgumentNullException.ThrowIfNull(user);

            long userId = user.Id;
            // A cache hit still refreshes roles and quota on every call. This changes the cached
            // object itself, so other holders of it see the new values.
            ChatUserShort value = _cacheUserCache[userId];
            if (value != null)
            {
                value.Roles = _roleService.GetByUser(user).ToList(); // Загружаем роли из памяти
                SetUserQuota(user, value);
                return value;
            }

            // On a miss the user is reloaded by id, so the fields of the object passed in are not
            // used to build the view.
            user = _userRepository.GetByIds([userId]).FirstOrDefault();
            if (user == null)
            {
                // A user id that is not in the repository is reported to the caller as a
                // BadRequest ApiException.
                throw new ApiException(ApiStatusCode.BadRequest, $"Not found user {userId}");
            }

            IEnumerable<NotApproved> requests = _confirmRequestsRepository.GetByUserId(userId);

            Customer customer = _customersService.GetById(user.CustomerId);
            value = UserExtensions.MapShort(user, requests, customer);

            if (user.HasAvatar)
            {
                AvatarMetadata avatarInfo = _avatarManager.GetAvatarsInfo([userId], AvatarType.User).FirstOrDefault();
                value.Avatar = avatarInfo != null ? UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token) : null;
            }

            // The position from the positions service is only used when MapShort left it empty,
            // and only the first listed position is taken.
            if (value.Position == null)
            {
                List<UserPositionItem> userPosition = _userPositionsService.GetPositions([userId]).TryGetValue(userId, out List<UserPositionItem> outUserPosition) ? outUserPosition : [];
                value.Position = userPosition.Count > 0 ? userPosition[0].Position : null;
            }

            SetUserQuota(user, value);

            //Добавляем пользователя в кеш
            _cacheUserCache.SetValue(value.Id, value);
            return value;
        }
        /// <summary>
        ///     Задаем квоту пользователя
        /// </summary>
        private void SetUserQuota(User user, ChatUserShort value)
        {
            // When there are no metrics, an empty summary is used so the percentage and sizes fall
            // back to defaults instead of failing.
            UserMetricsSummary quota = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
            quota ??= new UserMetricsSummary { Quota = new UserQuota(), Metrics = new UserMetrics() };

            int percent = quota.GetUsedPercentage();

            // The same percentage goes into both FillProcentage and FillPercentage.
            value.DataStorageQuota = new StorageQuotaModel
            {
                UsingQuotaSize = quota.Metrics?.UsedMemory ?? 0,
                FillProcentage = percent,
                FillPercentage = percent
            };

            // Здесь точно можно считать, что квота хоть и предоставленна, использует свою квоту
            UserQuota userQuota = quota.Quota;
            if (userQuota != null)
            {
                value.DataStorageQuota.Id = userQuota.Id;
                value.DataStorageQuota.QuotaName = userQuota.Name;
                value.DataStorageQuota.QuotaSize = userQuota.Size;
            }
        }

        public List<Contact> Save(List<Contact> items)
        {
            ArgumentNullException.ThrowIfNull(items);

            foreach (Contact item in items)
            {
                string entityId = item.ExternalId ?? item.Email ?? item.Login;
                if (string.IsNullOrWhiteSpace(entityId) && !string.IsNullOrWhiteSpace(item.Email))
                {
                    entityId = item.Email;
                }
                if (string.IsNullOrWhiteSpace(entityId) && !string.IsNullOrWhiteSpace(item.Login))
                {
                    entityId = item.Login;
                }
                if (string.IsNullOrWhiteSpace(entityId))
                {
                    entityId = Guid.NewGuid().ToString();
                }
            }
            // The service returns the saved contacts; the cache reset below works on these
            // returned contacts, while indexing is sent for the input items.
            List<Contact> result = _contactService.Save(items);

            // Flow suppression keeps the caller's execution context, such as AsyncLocal values,
            // from being captured by the background task.
            using (ExecutionContext.SuppressFlow())
            {
                // Indexing runs on the default scheduler without being awaited, so the method
                // returns before publishing finishes, and a publish failure does not reach the
                // caller.
                Task.Factory.StartNew(() =>
                {
                    _mqService.Publish(new IndexingContactMessage {Contacts = items});
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            }

            // Only contacts that are linked to a user cause a cache reset.
            result.ForEach(x =>
            {
                if (x.UserId.HasValue)
                {
                    ResetCache(x.UserId.Value);
                }
            });

            return result;
        }
        /// <summary>
        /// Same lookup order as SaveUsers, but the contact is always saved, and a found contact
        /// makes this an update of the caller's objects rather than a reuse of the stored ones.
        /// </summary>
        public Tuple<Contact, User> SaveUsersByAdmin(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var contacts = new List<Contact>();

            //ищем Contact по id или телефону
            Contact contact = null;
            if (user.ContactId.HasValue)
            {
                contact = _contactService.GetById(user.ContactId.Value);
            }

            contact ??= _contactService.GetByPhone(user.Login);

            if (contact == null && !string.IsNullOrWhiteSpace(user.Email))
            {
                contact = _contactService.GetByEmail(user.Email);
            }
            if (contact == null)
            {
                contact = user.Contact ?? new Contact
                {
                    Type = UserType.Undefined,
                    FullName = user.Name,
                    Login = user.Login,
                    PhoneNumber = user?.Contact?.PhoneNumber,
                    Email = user.Email ?? user?.Contact?.Email,
                    ExternalId = user.Email ?? user.Login
                };
                contact.Jid = _contactService.GetNewJidNumber();
            }
            else
            {
                // The user takes the found contact's UserId as its own Id, with 0 when the contact
                // has no user, so Save updates an existing user instead of inserting a new one.
                user.Id = contact.UserId ?? 0;
                // The caller's Contact must be non-null here. It takes the found Id and replaces
                // the found record, so its own field values, including Jid, are what get saved.
                user.Contact.Id = contact.Id;
                contact = user.Contact;
            }

            contacts.Add(contact);
            Save(contacts);

            user.ContactId = contact.Id;
            user.Jid = contact.Jid;
            // The save result is not checked here, unlike in SaveUsers.
            Save(user);

            long userId = user.Id;
            contact.UserId = userId;
            ResetCache(userId);
            return Tuple.Create(contact, user);
        }

        public void ChangeCustomer(User user, int customerId)
        {
            ArgumentNullException.ThrowIfNull(user);
            // The user moves first, then roles, quota, documents and calendars follow. The quota
            // is removed rather than moved to the new customer.
            _userRepository.ChangeCustomer([user.Id], customerId);
            _roleService.ChangeUserCustomerRoles(user, customerId);
            _userQuotaService.DeleteQuotaFromUser(user.Id);
            _documentDirectoryRepository.ChangeCustomer(customerId, user.Id);
            _calendarRepository.ChangeCustomer(customerId, user.Id);
            // The cache is reset before the export, and the export rereads the user from the
            // repository anyway.
            ResetCache(user.Id);
            ExportOtherSystem(user.Id);
        }

        public void ChangeStatus(long userId, UserStatus status)
        {
            // The status is stored before tokens and caches are handled, so the later steps run
            // against the new status.
            _userRepository.ChangeStatus(userId, status);

            switch (status)
            {
                // Deletion removes the tokens and clears the whole jid cache. Blocking only
                // expires active tokens, and any other status leaves tokens as they are.
                case UserStatus.Deleted:
                    _accessTokenRepository.Delete(userId);
                    _cacheUserJid.Clear();
                    break;
                case UserStatus.Blocked:
                case UserStatus.BlockedLogin:
                    _accessTokenRepository.MarkActiveTokensAsExpired(userId);
                    break;
            }

            ResetCache(userId);
            ExportOtherSystem(userId);
            // Any status other than Deleted, including Ok, is reported as a security change.
            if (status == UserStatus.Deleted)
            {
                _federationChangeNotifier.UserDeleted(userId);
            }
            else
            {
                _federationChangeNotifier.UserSecurityChanged(userId);
            }

            // Rereads the user to find its contact; without a contact, no contact notification is
            // sent.
            if (_userRepository.Get(userId)?.ContactId is { } contactId)
            {
                _federationChangeNotifier.ContactUpdated(contactId);
            }
        }

        public void ChangeStatuses(ICollection<long> userIds, UserStatus status)
        {
            // An empty collection returns at once and writes nothing.
            if (!userIds.FastAny())
            {
                return;
            }

            // One bulk status write, then the same per-user steps as ChangeStatus, with one
            // repository read per user for the contact id.
            _userRepository.ChangeStatuses(userIds, status);

            foreach (long userId in userIds)
            {
                switch (status)
                {
                    case UserStatus.Deleted:
                        _accessTokenRepository.Delete(userId);
                        break;
                    case UserStatus.Blocked:
                    case UserStatus.BlockedLogin:
                        _accessTokenRepository.MarkActiveTokensAsExpired(userId);
                        break;
                }
                ResetCache(userId);
                ExportOtherSystem(userId);
                if (status == UserStatus.Deleted)
                {
                    _federationChangeNotifier.UserDeleted(userId);
                }
                else
                {
                    _federationChangeNotifier.UserSecurityChanged(userId);
                }

                if (_userRepository.Get(userId)?.ContactId is { } contactId)
                {
                    _federationChangeNotifier.ContactUpdated(contactId);
                }
            }

            // The jid cache is cleared once after the loop, not once per deleted user.
            if (status == UserStatus.Deleted)
            {
                _cacheUserJid.Clear();
            }
        }

        public IEnumerable<User> Get(UserListConditions request)
        {
            return _userRepository.Get(request);
        }

        public void UpdateCulture(string culture, long userId)
        {
            _userRepository.UpdateCulture(culture, userId);
            ResetCache(userId);
        }

        public EntityTypes GetEntityType()
        {
            // Together with ProcessExpired, this identifies the service as the handler for
            // expiring user entities.
            return EntityTypes.User;
        }

        public void ProcessExpired(long entityId)
        {
            // An expired user is deleted, with all the token, cache and notification steps of
            // ChangeStatus.
            ChangeStatus(entityId, UserStatus.Deleted);
        }

        /// <summary>
        /// Only the three caches created in the constructor are released here.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)_cacheUserCache)?.Dispose();
            ((IDisposable)_cacheUser)?.Dispose();
            ((IDisposable)_cacheUserJid)?.Dispose();
        }
    }
}
