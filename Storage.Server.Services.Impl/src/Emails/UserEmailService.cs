/*
 * Reads users' mailbox records, checks access to them and deletes them through the repository. A
 * user's mailboxes are their own rows plus those granted through access rights, and
 * GetDefaultEmail picks among that combined list by matching a sender address. GetUserEmails and
 * GetUsersEmails can both fill and read a shared in-memory cache of per-user lists under a lock,
 * and Dispose releases that cache. Credential reads decrypt the stored password through the crypto
 * storage service, and deletion removes the row before publishing a DeleteUserEmailMessage on the
 * bus.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Emails;

/// <inheritdoc />
public sealed class UserEmailService : IUserEmailService, IDisposable
{
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IAdminService _adminService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Keyed by user id, it holds only non-empty lists, and every read or write of it happens
    /// inside a lock on this instance.
    /// </summary>
    private readonly Cache<long, List<UserEmail>> _cacheUserEmails = new(60);

    /// <inheritdoc />
    public UserEmailService(
        IUserEmailRepository userEmailRepository,
        IAdminService adminService,
        IAccessRightsService accessRightsService,
        ICsCryptoStorageService cryptoStorageService,
        ISingleRmqBus singleRmqBus,
        IUserRepository userRepository)
    {
        _userEmailRepository = userEmailRepository;
        _adminService = adminService;
        _accessRightsService = accessRightsService;
        _cryptoStorageService = cryptoStorageService;
        _singleRmqBus = singleRmqBus;
        _userRepository = userRepository;
    }

    public UserEmail GetUserEmail(long userEmailId)
    {
        return _userEmailRepository
            .GetByIds(new List<long> { userEmailId })
            .FirstOrDefault();
    }
    public UserEmail GetDefaultEmail(
        User user, 
        ISessionContext sessionContext,
        string from = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        var shared = GetSharedEmails(user);

        // Некоторые сервера (например exchange) могут вернуть значения с нестандартным форматом,
        // которые нужно подготовить
        if (string.IsNullOrWhiteSpace(from))
        {
            from = user.Email;
        }
        var normalized = AddressTools.NormalizeFromAddress(from);
        // When nothing matches, the first mailbox of the combined list is used, and own mailboxes
        // come before shared ones in that list.
        var email = FindMatchingEmail(shared, normalized)
            ?? shared.FirstOrDefault();
        // Reached only when the user has neither own nor shared mailboxes, since any non-empty
        // list yields its first item.
        if (email == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, (int)ApiErrorCodes.UserEmail_DefaultNotFound,
                $"Not found from:{normalized ?? from} for user {user.Login}; Emails:{string.Join(",", shared.Select(x => x.Email))}");
        }
        return email;
    }

    /// <summary>
    /// Own mailboxes come first, then those granted by access rights, each shared one tagged with
    /// the AccessType of its highest right.
    /// </summary>
    public List<UserEmail> GetSharedEmails(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var rightResponse = _accessRightsService.GetRightsAsync(user, EntityTypes.UserEmail).GetAwaiter().GetResult();
        var res = _userEmailRepository.GetByUserId(user.Id);
        if (rightResponse.HasRights)
        {
            var sharedEmailsWithRights = rightResponse.GetMaxAccessRights();
            var sharedEmails = _userEmailRepository.GetByIds(sharedEmailsWithRights.Keys.ToList());
            foreach (var mail in sharedEmails)
            {
                if (sharedEmailsWithRights.TryGetValue(mail.Id, out var rights))
                {
                    mail.AccessType = rights.Type;
                }
            }
            res.AddRange(sharedEmails);
        }
        return res;
    }

    /// <summary>
    /// A super admin passes without loading the row, while a null user or an unknown id gives
    /// false.
    /// </summary>
    public bool HasRightsToEmail(long userEmailId, User user, AccessType accessType = AccessType.None)
    {
        if (user?.IsSuperAdmin() == true) return true;
        var entity = _userEmailRepository
            .GetByIds(new List<long> { userEmailId })
            .FirstOrDefault();
        return entity != null && HasRightsToEmail(entity, user, accessType);
    }

    public bool HasRightsToEmail(UserEmail userEmail, User user, AccessType accessType)
    {
        if (userEmail == null || user == null) return false;
        if (user.IsSuperAdmin()) return true;
        // The owner passes for any requested accessType; only other users are checked against
        // granted rights.
        if (userEmail.UserId == user.Id) return true;

        return _accessRightsService.HasRights(userEmail.Id, user, EntityTypes.UserEmail, accessType);
    }

    private static UserEmail? FindMatchingEmail(IEnumerable<UserEmail> emails, string normalizedFrom)
    {
        if (string.IsNullOrEmpty(normalizedFrom))
        {
            return null;
        }

        foreach (var userEmail in emails)
        {
            var candidate = AddressTools.NormalizeFromAddress(userEmail.Email);
            if (!string.IsNullOrEmpty(candidate)
                && string.Equals(candidate, normalizedFrom, StringComparison.OrdinalIgnoreCase))
            {
                return userEmail;
            }

            if (!string.IsNullOrEmpty(candidate)
                && candidate.Contains(normalizedFrom, StringComparison.OrdinalIgnoreCase))
            {
                return userEmail;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public List<UserEmail> GetUserEmails(User user, bool useCache = false)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!useCache)
        {
            return _userEmailRepository.GetByUserId(user.Id);
        }
        
        lock (_cacheUserEmails)
        {
            if (!_cacheUserEmails.TryGetValue(user.Id, out var emails))
            {
                emails = _userEmailRepository.GetByUserId(user.Id);
                // A user with no mailboxes is never cached, so such a user reaches the repository
                // on every call.
                if (emails.Count > 0)
                {
                    _cacheUserEmails.SetValue(user.Id, emails, 60);
                }
            }
            return emails;
        }
    }

    /// <inheritdoc />
    public List<UserEmail> GetUserEmails(string email)
    {
        return _userEmailRepository.GetAllByEmail(email);
    }
    /// <inheritdoc />
    public ILookup<string, UserEmail> GetUserEmails(IReadOnlyCollection<string> emails)
    {
        // Keys use ordinal comparison, so addresses differing only in case land under different
        // keys.
        return _userEmailRepository.GetAllByEmails(emails).ToLookup(x => x.Email, StringComparer.Ordinal);
    }
    /// <inheritdoc />
    public List<UserEmail> GetUsersEmails(List<long> ids, bool useCache = false)
    {
        // Null or empty ids return a new empty list without touching the repository or the cache.
        if (ids == null || !ids.FastAny())
        {
            return new List<UserEmail>(0);
        }

        if (!useCache)
        {
            return _userEmailRepository.GetByUserIds(ids);
        }
        
        // The uncached path uses one batch query, while this path queries each uncached user id
        // separately while holding the lock.
        lock (_cacheUserEmails)
        {
            var resultList = new List<UserEmail>();
            foreach (var id in ids)
            {
                if (!_cacheUserEmails.TryGetValue(id, out var emailList))
                {
                    emailList = _userEmailRepository.GetByUserId(id);
                    if (emailList.Count > 0)
                    {
                        _cacheUserEmails.SetValue(id, emailList, 60);
                    }
                }
                if (emailList != null)
                {
                    resultList.AddRange(emailList);
                }
            }
            return resultList;
        }
    }

    /// <summary>
    /// Only the caller's own top-level mailbox (null ParentId) qualifies; a missing row, another
    /// user's row and a child row all give the same NotFound.
    /// </summary>
    public UserEmailCredentials GetOwnCredentials(long userEmailId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entity = _userEmailRepository.GetById(userEmailId);
        if (entity == null || entity.UserId != user.Id || entity.ParentId != null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Почтовый ящик не найден");
        }
        
        // An XOAUTH2 IMAP login or an empty stored password leaves nothing to decrypt, so
        // BadRequest is thrown.
        if (entity.EmailServer?.ImapLoginType == EmailLoginType.XOAUTH2
            || string.IsNullOrEmpty(entity.Password))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "У ящика нет пароля: вход выполняется через OAuth");
        }
        
        return new UserEmailCredentials()
        {
            UserEmailId = entity.Id,
            Email = entity.Email,
            Login = entity.Login,
            Password = _cryptoStorageService.Decrypt(entity.Password)
        };
    }
    /// <inheritdoc />
    public UserEmail? GetEmail(long id)
    {
        // An unknown id returns null; otherwise a non-empty Password on the loaded entity is
        // replaced by its decrypted value.
        var entity = _userEmailRepository.GetById(id);
        if (entity == null) return null;
        
        if(!string.IsNullOrEmpty(entity.Password))
        {
            entity.Password = _cryptoStorageService.Decrypt(entity.Password);
        }

        return entity;
    }

    /// <inheritdoc />
    public void DeleteUserEmail(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entity = _userEmailRepository.GetById(id);
        if (entity == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest);
        }

        // Someone other than the owner may delete only as an admin of the owner's customer.
        var owner = entity.UserId != user.Id ? _userRepository.GetByIds(new List<long> { entity.UserId }).FirstOrDefault() : null;
        // The owner row is loaded only for non-owners, and if it cannot be found the request is
        // refused.
        if (entity.UserId != user.Id && (owner == null || !_adminService.IsAdmin(user, owner.CustomerId)))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }
        
        // The bus message, carrying the id and the acting user, is published only after the
        // repository Delete returns.
        _userEmailRepository.Delete(id);

        _singleRmqBus.Publish(new DeleteUserEmailMessage { Id = id, User = user });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Releases the cache used by both cached read paths.
        _cacheUserEmails?.Dispose();
    }
}
