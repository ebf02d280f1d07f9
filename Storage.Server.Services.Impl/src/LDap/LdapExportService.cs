/*
 * Imports one directory user, looked up by identifier, into the local user store and brings the
 * data around that user into line. ExportUserWithResult reads the directory record, remembers the
 * manager when that manager already exists locally, and finds any matching local user so it can
 * compare attributes. It then registers the user through the registration service and runs the
 * follow-up steps (avatar, roles, subordinates, position, mail link), which all need the resulting
 * user id. Two caches are shared with other code: one keyed by manager login, and one keyed by
 * skipped-member key that UpdateRoles reads and then clears. Each call ends with one outcome:
 * Skipped, Created, Updated or Unchanged.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Avatars;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Impl.LDap;

public sealed class LdapExportService : ILdapExportService
{
    private readonly IAvatarUploadService _avatarUploadService;
    private readonly ILdapProviderAuthService _ldapProviderAuthService;
    private readonly Storage.Server.Services.Auth.IRegistrationService _registrationService;
    private readonly IRoleRepository _roleRepository;
    private readonly IAvatarsRepository _avatarsRepository;
    private readonly ILogger _logger;
    private readonly IUserPositionsRepository _userPositionsRepository;
    /// <summary>
    /// Keys are manager logins or subordinate DNs. ExportUserWithResult writes entries, and
    /// LoadSubordinates skips every subordinate whose key is already present.
    /// </summary>
    private readonly ICache<string, UserManagerContainer> _managerLoadedCache;
    private readonly IExportUserOtherSystemService _exportUserOtherSystemService;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Holds roles whose membership for a member was put off, keyed by GetSkippedMemberKey.
    /// UpdateRoles adds these roles to the user and then sets the entry to null so they are applied
    /// only once.
    /// </summary>
    private readonly ICache<string, List<Role>> _skippedRoleMembers;
    private readonly IEmailService _emailService;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    private readonly IUserEmailService _userEmailService;

    public LdapExportService(ILdapProviderAuthService ldapProviderAuthService,
        IAvatarUploadService avatarUploadService,
        Storage.Server.Services.Auth.IRegistrationService registrationService, IRoleRepository roleRepository,
        IAvatarsRepository avatarsRepository, IUserRepository userRepository, ILoggerFactory loggerFactory,
        IUserPositionsRepository userPositionsRepository, ICache<string, UserManagerContainer> managerLoadedCache,
        IExportUserOtherSystemService exportUserOtherSystemService, IEmailService emailService,
        IEmailServerIntegrationService emailServerIntegrationService, ICache<string, List<Role>> skippedRoleMembers,
        IUserEmailService userEmailService)
    {
        _avatarUploadService = avatarUploadService;
        _registrationService = registrationService;
        _roleRepository = roleRepository;
        _avatarsRepository = avatarsRepository;
        _userRepository = userRepository;
        _logger = loggerFactory.CreateLogger<LdapExportService>();
        _userPositionsRepository = userPositionsRepository;
        _managerLoadedCache = managerLoadedCache;
        _exportUserOtherSystemService = exportUserOtherSystemService;
        _emailService = emailService;
        _emailServerIntegrationService = emailServerIntegrationService;
        _skippedRoleMembers = skippedRoleMembers;
        _userEmailService = userEmailService;
        _ldapProviderAuthService = ldapProviderAuthService;
    }

    public User ExportUser(string sid, LdapSettingsModel settings, int customerId)
    {
        // A skipped export gives a result with no User set, so this returns null in that case.
        return ExportUserWithResult(sid, settings, customerId).User;
    }

    public LdapUserExportResult ExportUserWithResult(string sid, LdapSettingsModel settings, int customerId)
    {
        var data = _ldapProviderAuthService.GetUser(settings, customerId, sid);
        var empty = new LdapUserExportResult { Outcome = LdapUserExportOutcome.Skipped };
        // There is no registration and no follow-up work when the directory returns nothing or the
        // record has a blank ExternalId.
        if (string.IsNullOrWhiteSpace(data?.User?.ExternalId))
        {
            return empty;
        }

        // The manager is cached only if it already resolves to a local user by contact login. The
        // entry lives for 3600 * 2 = 7200 seconds, which is two hours.
        if (!string.IsNullOrWhiteSpace(data.User.ManagerLdapLogin) &&
            _userRepository.GetByContactLogin(data.User.ManagerLdapLogin) != null)
        {
            _managerLoadedCache.SetValue(data.User.ManagerLdapLogin,
                new UserManagerContainer
                {
                    Dn = data.User.ManagerLdapLogin
                }, 3600 * 2);
        }

        var existing = FindExistingUser(data.User);
        var wasExisting = existing != null;
        var changes = wasExisting ? TryGetChanges(existing!, data.User) : null;

        ChatUserShort user;
        try
        {
            // A duplicate-data error ends the export as Skipped and runs none of the follow-up
            // steps. Any other exception is logged and rethrown to the caller.
            user = _registrationService.AddUserByAdmin(data.User);
        }
        catch (ApiException a) when (a.Code == ErrorCodes.UserWithThisDataAlreadyExists)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("User {UserLogin} is exists", data.User.Login);
            }

            return empty;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "User {UserLogin}; {EMessage}", data.User.Login, e.Message);
            throw;
        }

        // UploadAvatar and LinkEmailToUser catch and log their own exceptions. UpdateRoles,
        // LoadSubordinates and UpdateUserPosition do not, so a failure in one of them reaches the
        // caller after the user is already registered.
        UploadAvatar(data, user);

        UpdateRoles(customerId, data, user);

        LoadSubordinates(data, user);

        UpdateUserPosition(data.User, user.Id);

        LinkEmailToUser(data.User, user.Id);

        // The user is read back from the repository so that the other systems receive the stored
        // entity. The result's User is the first row read, or null if none came back.
        var dbUsers = _userRepository.GetByIds(new List<long> { user.Id });
        _exportUserOtherSystemService.SendUsers(dbUsers);

        var outcome = LdapUserExportOutcome.Created;
        if (wasExisting)
        {
            // Unchanged is reported only for an empty, non-null list. When the comparison failed
            // and changes is null, an existing user is reported as Updated.
            outcome = changes is { Count: 0 }
                ? LdapUserExportOutcome.Unchanged
                : LdapUserExportOutcome.Updated;
        }

        return new LdapUserExportResult
        {
            User = dbUsers.FirstOrDefault(),
            Outcome = outcome,
            ObjectName = GetObjectName(data.User),
            Changes = changes ?? new List<LdapSyncAttributeChange>()
        };
    }

    /// <summary>
    /// Looks in three places in order: ExternalId, then TryFound by login and email, then contact
    /// login. A blank login stops the search after the ExternalId step. Any exception gives null,
    /// so the user is treated as new and reported as Created.
    /// </summary>
    private User? FindExistingUser(AddAdminUserRequest request)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(request.ExternalId))
            {
                var byExternal = _userRepository.GetExternalId(request.ExternalId);
                if (byExternal != null)
                {
                    return byExternal;
                }
            }

            if (string.IsNullOrWhiteSpace(request.Login))
            {
                return null;
            }

            var found = _userRepository.TryFound(request.Login, request.Email, null)?.FirstOrDefault();
            return found ?? _userRepository.GetByContactLogin(request.Login);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Ldap sync. Check user exists {UserLogin} error: {EMessage}", request?.Login,
                e.Message);
            return null;
        }
    }

    private List<LdapSyncAttributeChange>? TryGetChanges(User existing, AddAdminUserRequest incoming)
    {
        try
        {
            // The contact is reloaded from the repository, and the one on the passed user is used
            // only when the reload yields nothing. With no contact at all, no comparison is made.
            var dbContact = _userRepository.GetByIds(new List<long> { existing.Id })?.FirstOrDefault()?.Contact
                            ?? existing.Contact;
            if (dbContact == null)
            {
                return null;
            }

            var positions = _userPositionsRepository.GetByUser(existing.Id);
            // Only the first stored position is compared, in the same way that UpdateUserPosition
            // edits only the first.
            var currentPosition = positions?.FirstOrDefault()?.Position;
            return LdapUserChanges.Compute(dbContact, currentPosition, incoming);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Ldap sync. Compare user {UserLogin} attributes error: {EMessage}", incoming.Login,
                e.Message);
            return null;
        }
    }

    private static string GetObjectName(AddAdminUserRequest user)
    {
        // Blank name parts are dropped, so Surname "Doe", FirstName "Jane" and an empty MiddleName
        // give "Doe Jane". If all parts are blank, the login is used instead.
        var fullName = string.Join(" ",
            new[] { user.Surname, user.FirstName, user.MiddleName }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return !string.IsNullOrWhiteSpace(fullName) ? fullName : user.Login;
    }

    private void LinkEmailToUser(AddAdminUserRequest dataUser, long userId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dataUser?.LinkEmail))
            {
                return;
            }

            var user = _userRepository.GetByIds(new List<long> { userId }).First();
            var email = dataUser.LinkEmail;
            // The mail server is the first one found for the address's domain and this customer.
            // Without a server, or without integration set up on it, nothing is linked.
            var server = _emailService.FindServerByDomain(email, dataUser.CustomerId).FirstOrDefault();
            if (server == null || !_emailServerIntegrationService.HasIntegrationSetup(server))
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Ldap  sync. Email {Email} not linked to {ContactExternalId} Not found server or has not ssh integration",
                        email, user.Contact.ExternalId);
                }

                return;
            }

            var links = _userEmailService.GetUserEmails(user);
            // If the user already has any linked email, even one with a different address, nothing
            // more is done.
            if (links.Count != 0)
            {
                _logger.LogWarning("Already linked {UserEmail} to {ContactExternalId}", user.Email,
                    user.Contact.ExternalId);
                return;
            }

            var link = new UserEmail();
            // A fresh password is generated for every attempt. If the mailbox already exists on
            // the server, its password is changed to this value before the link is saved with
            // SaveExists, so the stored password matches the server.
            var password = PasswordHelper.GenerateEmailPassword();
            link.Password = password;
            link.Email = email;
            link.UserId = user.Id;
            link.EmailServer = server;
            link.Login = dataUser.Login;
            var status = _emailServerIntegrationService.CheckEmailExists(link);
            // Invalid status stops the process without saving. Any status other than Invalid or
            // Exists falls through to a normal Save with IsLink set.
            if (status == EmailExistsStatus.Invalid)
            {
                _logger.LogError("Invalid email by server {Email}", email);
                return;
            }

            if (status == EmailExistsStatus.Exists)
            {
                _emailServerIntegrationService.ChangePassword(password, link);
                _logger.LogWarning("Link already exists {Email} to {ContactExternalId}", email,
                    user.Contact.ExternalId);
                _emailService.SaveExists(link, user, true);
                return;
            }

            _emailService.Save(new SaveEmailRequest
            {
                Email = link,
                User = user,
                IsLink = true
            });

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Success linked email password user: {ContactExternalId}; {UserEmail}",
                    user.Contact.ExternalId, user.Email);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Link email {DataUserLinkEmail} error, {EMessage}", dataUser?.LinkEmail, e.Message);
        }
    }

    /// <summary>
    /// Keeps the first position row of the user in line with the directory. If a position or
    /// manager is given, a row is created or updated. If both are blank, any row is deleted. A
    /// matching row is left unchanged.
    /// </summary>
    private void UpdateUserPosition(AddAdminUserRequest request, long userId)
    {
        var dnPosition = request.Position ?? string.Empty;
        var userPositionItem = _userPositionsRepository.GetByUser(userId).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(dnPosition) || !string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
        {
            long? managerUserId = null;
            if (!string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
            {
                // A manager login that matches no local user leaves ParentUserId null, and the row
                // is still written with that null.
                var manager = _userRepository.GetByContactLogin(request.ManagerLdapLogin);
                managerUserId = manager?.Id;
            }

            if (userPositionItem != null)
            {
                // Example: a row with the same position whose manager now resolves to a different
                // id, or to null, is updated. A row where both values are equal gives no write.
                if (userPositionItem.Position != dnPosition || userPositionItem.ParentUserId != managerUserId)
                {
                    userPositionItem.Position = dnPosition;
                    userPositionItem.ParentUserId = managerUserId;
                    _userPositionsRepository.Update(userPositionItem);
                    return;
                }
            }

            if (userPositionItem == null)
            {
                _userPositionsRepository.Save(new[]
                {
                    new UserPositionItem
                    {
                        Position = dnPosition,
                        UserId = userId,
                        ParentUserId = managerUserId
                    }
                });
            }
        }
        else if (userPositionItem != null && string.IsNullOrWhiteSpace(dnPosition) &&
                 string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
        {
            _userPositionsRepository.Delete(new[] { userPositionItem.Id });
        }
    }

    /// <summary>
    /// Makes this user the manager of the subordinates listed in the directory record that already
    /// exist locally. Subordinate DNs with a manager-cache entry and subordinates with no local
    /// user are left unchanged.
    /// </summary>
    private void LoadSubordinates(AddLdapUser data, ChatUserShort user)
    {
        if (data.SubordinatesDn.FastAny())
        {
            var notLoaded = data.SubordinatesDn.Where(x => !_managerLoadedCache.IsExists(x)).ToList();
            if (notLoaded.Count != 0)
            {
                // The lookup runs in one batch over all remaining DNs. The manager update is then
                // written as one call for the resolved ids.
                var userIds = _userRepository.GetByContactLogins(notLoaded)
                    .ToList()
                    .Select(x => x.Id)
                    .ToList();
                if (userIds.FastAny())
                {
                    _userPositionsRepository.UpdateManager(userIds, user.Id);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Write manager {UserId} for users: {Join}", user.Id,
                            string.Join(',', userIds.Select(x => x.ToString(CultureInfo.InvariantCulture))));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uploads or replaces the directory photo for both the contact, when one exists, and the user.
    /// When the record has no image, any existing avatar is kept.
    /// </summary>
    private void UploadAvatar(AddLdapUser data, ChatUserShort user)
    {
        try
        {
            var avatar = _avatarsRepository.GetByUser(user.Id);
            var entities = new List<PersistAvatarEntity>();
            if (user.ContactId != null)
            {
                entities.Add(new PersistAvatarEntity
                {
                    Id = user.ContactId.Value,
                    Type = AvatarType.Contact
                });
            }

            entities.Add(new PersistAvatarEntity
            {
                Id = user.Id,
                Type = AvatarType.User
            });

            if (data?.Image != null && data.Image.Length != 0)
            {
                var imageMemory = new MemoryStream(data.Image);
                // The MIME type is found by looking at the image bytes and lowercasing the result.
                // If detection gives nothing, JPEG is assumed.
                var mimeType = FileMimeType.GetContentType(imageMemory).ToLowerInvariantLocal();
                if (string.IsNullOrEmpty(mimeType))
                {
                    mimeType = "image/jpeg";
                }

                // A stored avatar is replaced only when its size in bytes differs from the new
                // image. An image of the same length counts as unchanged and is not uploaded
                // again.
                if (avatar != null && avatar.FileSize != data.Image.Length)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Delete avatar for user {UserId}  AvatarId {ItemId}", user.Id,
                            avatar.Id);
                    }

                    _avatarUploadService.DeleteAvatar(entities);
                    var avatarId = _avatarUploadService.UploadAvatar(new AvatarUpdateData
                    {
                        OriginalFileStorageId = entities[0].ExtId,
                        Entities = entities,
                        FileName = entities[0].ExtId,
                        MimeType = mimeType,
                        FileStream = imageMemory,
                        ContentLength = data.Image.Length
                    });
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Upload avatar for user {UserId}  AvatarId {AvatarId}", user.Id,
                            avatarId);
                    }
                }
                else if (avatar == null)
                {
                    var avatarId = _avatarUploadService.UploadAvatar(new AvatarUpdateData
                    {
                        OriginalFileStorageId = entities[0].ExtId,
                        Entities = entities,
                        FileName = entities[0].ExtId,
                        MimeType = mimeType ?? "image/jpeg",
                        FileStream = imageMemory,
                        ContentLength = data.Image.Length
                    });
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Upload avatar for user {UserId}  AvatarId {AvatarId2}", user.Id,
                            avatarId);
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Upload Ldap avatar error for User {UserId}, {ExMessage}", user.Id, e.Message);
        }
    }

    public static string GetSkippedMemberKey(string member)
    {
        // A value that looks like a DN is normalized first, so two spellings of the same DN give
        // the same key. The method is public so that code writing to the skipped-member cache can
        // build keys in the same format.
        var normalized = LdapValueHelper.LooksLikeDn(member)
            ? LdapValueHelper.NormalizeDn(member)
            : member;
        return $"ldap_skipped_member_{normalized}";
    }

    /// <summary>
    /// Always yields the key for ExternalId. A second key, for the DN, is yielded only when the DN
    /// is not blank.
    /// </summary>
    private static IEnumerable<string> GetSkippedMemberKeys(AddLdapUser data)
    {
        yield return GetSkippedMemberKey(data.User.ExternalId);
        if (!string.IsNullOrWhiteSpace(data.Dn))
        {
            yield return GetSkippedMemberKey(data.Dn);
        }
    }

    /// <summary>
    /// Brings the user's directory-sourced user-type roles in line with the record. The desired set
    /// is the roles found by group external id plus the roles held in the skipped-member cache.
    /// Roles that are held but not desired are removed, and roles that are desired but not held are
    /// added.
    /// </summary>
    private void UpdateRoles(int customerId, AddLdapUser data, ChatUserShort user)
    {
        var roles = _roleRepository.GetByUserIds(new List<long> { user.Id }, customerId);
        // Only roles of User type with directory origin take part in the comparison. Roles
        // assigned in any other way are never removed by this comparison.
        var externalRoles = roles
            .Where(x => x.Type == RoleType.User && x.Origin == ItemOrigin.Ldap)
            .ToList();
        var ignoreUids = new List<long>();
        foreach (var role in data.Roles ?? new List<AdminAddRoleToUser>(0))
        {
            // A group whose external id has no local role is logged and ignored. The user does not
            // get a role for it.
            var roleEntity = _roleRepository.GetByExternalId(role.Uid);
            if (roleEntity != null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Find role in db by externalId: {GroupUid} UserId:{UserId}", role.Uid,
                        user.Id);
                }

                LdapRoleOrigin.EnsureMarked(_roleRepository, roleEntity, _logger);
                ignoreUids.Add(roleEntity.Id);
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Not found role in db by externalId: {GroupUid} UserId:{UserId}", role.Uid,
                        user.Id);
                }
            }
        }

        foreach (var memberKey in GetSkippedMemberKeys(data))
        {
            var skippedRoles = _skippedRoleMembers[memberKey];
            if (skippedRoles.FastAny())
            {
                ignoreUids.AddRange(skippedRoles.Select(x => x.Id));
                _skippedRoleMembers.SetValue(memberKey, null);
            }
        }

        // Removals are also limited to roles of this customer. Example: held {1, 2} and desired
        // {2, 3} give delete {1} and add {3}. Except also drops duplicates, so a role that is both
        // found and skipped is added only once.
        var deleteRoles = externalRoles
            .Where(x => x.CustomerId == customerId)
            .Select(x => x.Id)
            .Except(ignoreUids)
            .ToList();
        var newRoles = ignoreUids
            .Except(externalRoles.Select(x => x.Id))
            .ToList();

        foreach (var deleteId in deleteRoles)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Delete role {DeleteId} from user {UserId}", deleteId, user.Id);
            }

            _roleRepository.DeleteUserRole(user.Id, deleteId);
        }

        foreach (var addId in newRoles)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Add role {AddId} from user {UserId}", addId, user.Id);
            }

            _roleRepository.AddUserRole(user.Id, addId);
        }

        //delete another tenant roles
        foreach (var anotherCustomerRoles in roles.Where(x =>
                     x is { Type: RoleType.All } &&
                     x.CustomerId != user.Customer.Id))
        {
            _roleRepository.DeleteUserRole(user.Id, anotherCustomerRoles.Id);
        }
    }
}
