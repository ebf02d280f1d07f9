/*
 * Authenticates users against an LDAP directory through the Novell client, reads single users,
 * lists users, their unique ids, groups and group members, and turns directory entries into
 * account and role requests. Each public entry point opens its own connection, runs a subtree
 * search and walks the attributes of every returned entry. Attributes are matched against a
 * per-call dictionary of LdapAttributeModel entries built from the field mapping. MapRequest or
 * MapGroupRequest then copy the matched values onto the request objects. Resolved groups are
 * shared through a roles cache keyed by group identifier and customer; GetAllRoles fills it and
 * GetRole reads it.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Entities;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Several methods write defaults back into the LdapSettingsModel they receive (AccountFilter in
/// Login, UserFilter in CheckMapping, GetUser and the bulk readers), so callers see those values
/// after the call returns.
/// </summary>
public sealed class NovellLdapProviderAuthService : ILdapProviderAuthService
{
    private readonly IRegistrationService _registrationService;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared role cache. Keys always come from _roleKey, so the writer (SetRolesCache) and the
    /// reader (GetRole) must build the identifier part in the same way.
    /// </summary>
    private readonly ICache<string, AdminAddRoleToUser> _rolesCache;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserActionService _userActionService;
    /// <summary>
    /// Joins an identifier and a customer id with an underscore; for example id "g1" with customer
    /// 7 gives "g1_7". Keying by customer keeps groups of different customers with the same
    /// identifier apart.
    /// </summary>
    private readonly Func<string, int, string> _roleKey = (id, customerId) => $"{id}_{customerId}";

    /// <summary>
    /// One lock per service instance. It serialises every cache miss in GetRole, whatever the key,
    /// so two threads never load the same role at the same time.
    /// </summary>
    private object _sync = new object();

    public NovellLdapProviderAuthService(
        IRegistrationService registrationService,
        IUserRepository userRepository,
        ILoggerFactory loggerFactory,
        ICache<string, AdminAddRoleToUser> rolesCache,
        IMessageSettingsService messageSettingsService,
        IUserActionService userActionService)
    {
        // Only the logger factory is checked here, because it is used at once. The other
        // dependencies are stored as given and fail only when first used.
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _registrationService = registrationService;
        _userRepository = userRepository;
        _logger = loggerFactory.CreateLogger<NovellLdapProviderAuthService>();
        _rolesCache = rolesCache;
        _messageSettingsService = messageSettingsService;
        _userActionService = userActionService;
    }

    /// <summary>
    /// Double-checked cache read. A hit returns without locking; a miss takes _sync, checks again
    /// and only then queries the directory through GetRoleInternal, storing the result under the
    /// customer-scoped key.
    /// </summary>
    private AdminAddRoleToUser GetRole(LdapSettingsModel settings, string uid, int customerId)
    {
        var key = _roleKey(uid, customerId);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try get role from cache {Key}", key);
        }

        // Fast path without the lock. Most calls end here once GetAllRoles has filled the cache.
        var result = _rolesCache[key];
        if (result != null)
        {
            return result;
        }

        lock (_sync)
        {
            // The cache is read again inside the lock, because another thread may have loaded this
            // key while this one was waiting. Without this second check the directory would be
            // queried twice for the same role.
            result = _rolesCache[key];
            if (result != null)
            {
                return result;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Not found role in cache {Key}. Try load. ", key);
            }

            // GetRoleInternal returns null when the directory finds nothing. That null is also
            // written to the cache, and the null checks above treat it as a miss, so the next call
            // loads the role again.
            result = GetRoleInternal(settings, uid);
            _rolesCache[key] = result;
        }

        return result;
    }

    /// <summary>
    /// Looks up one group by the value a user entry holds for it, usually a DN taken from memberOf
    /// or member, and maps the first matching entry to a role. It returns null when nothing
    /// matches.
    /// </summary>
    private AdminAddRoleToUser GetRoleInternal(LdapSettingsModel settings, string uid)
    {
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        string filter;
        string filterDN;
        // When the group's user-member field is empty, "distinguishedName" or "dn", the value held
        // by the user is itself the group DN. The search then starts at that DN with an empty
        // filter. The comparison lowers both sides, so the case of the configured name does not
        // matter.
        if (string.IsNullOrWhiteSpace(settings.GroupMapping.UserMemberField) ||
            settings.GroupMapping.UserMemberField.ToLowerInvariantLocal() == "distinguishedName".ToLowerInvariantLocal() ||
            settings.GroupMapping.UserMemberField.ToLowerInvariantLocal() == "dn".ToLowerInvariantLocal())
        {
            filter = string.Empty;
            filterDN = uid;
        }
        else
        {
            // Otherwise the value is matched against the configured attribute under GroupDn. For
            // example, field "cn" and uid "admins" give the filter "(cn=admins)". The value is
            // escaped, so characters such as '*' cannot widen the filter.
            filter = $"({settings.GroupMapping.UserMemberField}={EscapeLdapFilterValue(uid)})";
            filterDN = settings.GroupDn;
        }

        AdminAddRoleToUser roleResult = null;
        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        // Requests only the mapped group attributes, without the member attribute, so large member
        // lists are not transferred. The member name is lowered before Except, matching the
        // lowered FromName values.
        var attributes = GetAttributes(settings.GroupMapping)?.Select(x => x.Value.FromName)
                .Except(new[] { settings.GroupMapping.Member?.ToLowerInvariantLocal() })
                .Distinct()
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray() ??
            null;
        var results = connection.Search(filterDN, LdapConnection.SearchScopeSub, filter, attributes, false, constraints);

        // Only the first search result becomes the role; any further entries are ignored.
        if (results.HasMore())
        {
            var result = results.Next();

            var dict = GetAttributes(settings.GroupMapping);
            var ats = result.GetAttributeSet();
            var attributesEnumerator = ats.GetEnumerator();
            // The attribute enumerator is disposed only if it implements IDisposable; the as-cast
            // yields null otherwise, and a using on null does nothing.
            using var disposableEnumerator = attributesEnumerator as IDisposable;
            var builder = new StringBuilder(1024);
            while (attributesEnumerator.MoveNext())
            {
                var attrib = (LdapAttribute)attributesEnumerator.Current;

                if (attrib != null)
                {
                    builder.AppendLine($"{attrib.Name}={attrib.StringValue}");
                    MapAttributes(attrib, dict);
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Group Attributes:{StringBuilder}", builder);
            }

            // A role object is created only when an entry was found; otherwise roleResult stays
            // null and GetRole caches that null.
            roleResult = new AdminAddRoleToUser();
            MapGroupRequest(roleResult, dict);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Get role with data: name:{Name}, ExternalId:{Uid};GroupFilter:{SettingsGroupFilter}",
                    roleResult.Name, roleResult.Uid, settings.GroupFilter);
            }
        }

        return roleResult;
    }

    /// <summary>
    /// Authenticates by binding with the user's own credentials rather than the service account. A
    /// known user is returned as soon as the bind succeeds. An unknown user is read from the
    /// directory and then matched by external id or registered.
    /// </summary>
    public ChatUserShort Login(string login, string password, LdapSettingsModel settings, Customer customer, User user)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(password);
        // login is checked with a named-field validator, so the error names FieldLogin rather than
        // the parameter.
        ArgumentValidation.ThrowIfNull(login, FieldLogin);

        var serverInfo = string.Empty;

        // A known user with a stored contact login binds with that value instead of what was
        // typed; see GetDnLogin.
        var dnLogin = GetDnLogin(login, settings, user);
        // An empty AccountFilter is replaced with the mapped login attribute, or "uid", and
        // written back into settings. The next call with the same settings object reuses it.
        if (string.IsNullOrWhiteSpace(settings.AccountFilter))
        {
            settings.AccountFilter = settings.Mapping.Login ?? "uid";
        }

        // Builds an equality filter on the escaped typed login; for example "j*doe" with the
        // default filter becomes "(uid=j\2adoe)", so the '*' cannot act as a wildcard.
        var fltr = $"({settings.AccountFilter}={EscapeLdapFilterValue(login)})";
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Start LDap login customerId:{CustomerId};FromLogin:{Login};filter:{Filter};passwordLen:{PasswordLength};dnLogin:{DnLogin}",
                customer.Id, login, fltr, password.Length, dnLogin);
        }

        AddAdminUserRequest request = null;
        var userInfo = user != null ? $"User:{user.Id}" : "New User";
        LdapSearchConstraints searchConstraints;
        string isBound;
        // GetConnection only connects; no service-account bind happens, so the Bind below is the
        // only authentication on this connection.
        using (var connection = GetConnection(settings))
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                    _logger.LogInformation("Login:{DnLogin};{UserInfo};{ServerInfo}", dnLogin, userInfo,
                        serverInfo);
            }

            try
            {
                // Result code 49 is handled below; any other LdapException from the bind leaves
                // the method unchanged.
                connection.Bind(dnLogin, password);
            }
            catch (LdapException e) when (e.ResultCode == 49)
            {
                // The failed attempt is recorded as a user action only for a known user, since a
                // new user has no id to attach it to.
                if (user != null)
                {
                    _userActionService.Save(new List<UserActionData>
                    {
                            new()
                            {
                                Date = DateTime.UtcNow, Description = "Ошибка авторизации Ldap",
                                EntityType = EntityTypes.User, EntityId = user.Id,
                                Type = UserActionType.ChannelStartMessage, UserId = user.Id,
                                Obj = new UserActionJsonBase { Context = user.ApiContext }
                            }
                    });
                }

                //49 - HASH - нет такого пользователя или неверный логин или пароль
                _logger.LogError(e, "LDAP login error, {EMessage}", e.Message);

                // Turns the directory code into an AuthenticationException so callers need not
                // know LDAP result codes. The LdapException is logged above, not passed on as an
                // inner exception.
                throw new AuthenticationException("LDAP error code 49 – invalid credential");
            }

            searchConstraints = connection.SearchConstraints;
            // Guards against a bind that returned without throwing yet left the connection
            // unauthenticated.
            if (!connection.Bound)
            {
                throw new ApiException(ApiStatusCode.LDAP_NotAuthenticated,
                    "LDAP " + login + " has not been Authenticated");
            }

            // Always "Success" here, because the check above has already thrown when the
            // connection was not bound.
            isBound = connection.Bound ? "Success" : "Fail";

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Bound:{IsSuccess};Login:{DnLogin};{UserInfo};{ServerInfo}",
                        isBound, dnLogin, userInfo, serverInfo);
            }

            // A known user is returned straight after a successful bind; no directory attributes
            // are read and the stored record is not refreshed.
            if (user != null)
            {
                return user.MapShort(new List<NotApproved>(0), null);
            }

            // Referral handling comes from the settings, or from the message settings when unset,
            // and is applied to the connection's constraints before the search.
            searchConstraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
            connection.Constraints = searchConstraints;

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                        "Start: Try found ldap user:{DnLogin}",
                        dnLogin);
            }

            // Searches under settings.DN with the login filter. It requests the profile attributes
            // from AdFields together with the id attributes: the configured UId, or the whole
            // SidFields list when there is no mapping.
            var searchResults =
                connection.Search(settings.DN, LdapConnection.SearchScopeSub, fltr,
                    AdFields(settings.Mapping).Concat(settings.Mapping != null ? GetUIdsFields(settings) : SidFields.ToList()).Distinct().ToArray(),
                    false, (LdapSearchConstraints)null);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                        "End: Try found ldap user:{DnLogin}",
                        dnLogin);
            }

            // Each entry gets a fresh dictionary and request, so when several entries match the
            // login the request from the last entry is kept.
            while (searchResults.HasMore())
            {
                var dict = GetAttributes(settings.Mapping);
                request = new AddAdminUserRequest
                {
                    UserType = UserType.LdapUser,
                    UserStatus = UserStatus.Guest
                };
                // Sets the phone update flags before mapping, so a request only overwrites phone
                // numbers when the mapping names a phone attribute.
                ApplyPhoneMappingOptions(request, settings.Mapping);
                var nextEntry = searchResults.Next();

                var attrSet = nextEntry.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                using var disposableEnumerator = attributesEnumerator as IDisposable;
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;
                    if (attrib != null)
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                    "user attributes:{DnLogin};Name={AttributeName};Value={AttributeStringValue}",
                                    dnLogin, attrib.Name, attrib.StringValue);
                        }

                        MapAttributes(attrib, dict);
                    }
                }

                // Copies the matched attribute values onto the request, including ExternalId,
                // which is used below to find an existing account.
                MapRequest(request, dict);
            }
        }

        // Reached when the bind succeeded but the search under settings.DN returned no entry for
        // the filter.
        if (request == null)
        {
            throw new AuthenticationException("User not found");
        }

        // Matches the directory identity to a stored account by external id, so a user whose login
        // changed still maps to the same account.
        user = _userRepository.GetExternalId(request.ExternalId);

        if (user == null)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                        "Try add new ldap user:{DnLogin}",
                        dnLogin);
            }
            // No stored account has this external id, so a new one is registered from the
            // directory data.
            return _registrationService.AddUserByAdmin(request);
        }

        return user.MapShort(new List<NotApproved>(0), null);
    }

    /// <summary>
    /// Returns the stored contact login of a known user when it is not blank, otherwise the typed
    /// login. For a null user the null-conditional reads give null, so the typed login is used.
    /// </summary>
    private static string GetDnLogin(string login, LdapSettingsModel settings, User user)
    {
        var dnLogin = login;
        if (!string.IsNullOrWhiteSpace(user?.Contact?.Login))
        {
            dnLogin = user?.Contact?.Login;
        }

        return dnLogin;
    }

    /// <summary>
    /// Escapes the characters that are special in an LDAP search filter value: backslash, '*', '(',
    /// ')' and NUL become \5c, \2a, \28, \29 and \00. For example "a*(b)" becomes "a\2a\28b\29".
    /// Null and empty input is returned unchanged.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\':
                    builder.Append(@"\5c");
                    break;
                case '*':
                    builder.Append(@"\2a");
                    break;
                case '(':
                    builder.Append(@"\28");
                    break;
                case ')':
                    builder.Append(@"\29");
                    break;
                case '\0':
                    builder.Append(@"\00");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Checks that the mapping finds a login and a principal-name value on the first user returned
    /// by the user filter. Each missing field is reported, and all of them go out in a single
    /// BadRequest ApiException.
    /// </summary>
    public bool CheckMapping(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        var data = new List<AddAdminUserRequest>();
        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            // Default filter used when none is configured; it is written back into settings.
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        using var connection = GetLdapConnection(settings);
        var cntRead = 0;
        var curPage = 0;
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try get count {PageSize} by {CurPage}", 1, curPage);
        }

        // Batch size 1, page size 1, a query limit of 1 and add=true make ParseSearchResult read
        // one entry, keep it even without an external id and pass it to the callback at once. If
        // the search yields no entry the callback never runs.
        SearchLdapSearchResults(settings,
            list =>
            {
                // The list holds the single entry read, so the validation looks only at that first
                // user.
                var first = list.FirstOrDefault();
                if (first == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound,
                        "Users not found for this ldap configuration " + settings.Server);
                }

                var verifyFields = new List<string>();
                // An empty login means the attribute named by Mapping.Login, or the default, was
                // not present on the entry.
                if (string.IsNullOrEmpty(first.Login))
                {
                    verifyFields.Add("Field login is not found " + settings.Mapping.Login);
                }

                // ExternalId is filled from the unique-id attributes by MapRequest, so an empty
                // value means none of them was found.
                if (string.IsNullOrEmpty(first.ExternalId))
                {
                    verifyFields.Add("Field PrincipalName is not found " + settings.Mapping.PrincipalName);
                }

                if (verifyFields.FastAny())
                {
                    throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.LDAP_FIELDS_NOT_FOUND,
                        "Ldap fields not found for this ldap configuration " + settings.Server +
                        "; " + string.Join(";", verifyFields));
                }
            }, 1, curPage, 1, connection, null, 1, ref cntRead, ref data, true);

        // Problems are reported by exceptions from the callback, so reaching this line always
        // returns true.
        return true;
    }

    /// <summary>
    /// Reads one user by unique id and returns the mapped request, roles, image and subordinates.
    /// The returned object is never null; if no entry matches, its User has an empty ExternalId.
    /// </summary>
    public AddLdapUser GetUser(LdapSettingsModel settings, int customerId, string uId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        // Replaces settings.UserFilter with a lookup by id. With a configured UId attribute it is
        // a single equality; otherwise it ORs the common SID, IPA, uidNumber and uid attributes.
        // For example UId "uid" and id "42" give "(uid=42)".
        settings.UserFilter = string.IsNullOrWhiteSpace(settings.Mapping.UId)
            ? $"(|(objectSid={uId})(ipaNTSecurityIdentifier={uId})(ipaUniqueID={uId})(uidNumber={uId})(uid={uId}))"
            : $"({settings.Mapping.UId.ToLowerInvariantLocal()}={uId})";
        // CustomerId is set here because MapUserRoles uses it to scope the role cache keys.
        var request = new AddAdminUserRequest { UserStatus = UserStatus.Guest, UserType = UserType.LdapUser, CustomerId = customerId};
        ApplyPhoneMappingOptions(request, settings.Mapping);

        var ldap = new AddLdapUser
        {
            Roles = new List<AdminAddRoleToUser>(),
            User = request
        };

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try get user by uId: {UId} Filter: {SettingsUserFilter}", uId, settings.UserFilter);
        }

        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
            constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);

        // Passing null attributes requests all attributes of the entry, so every mapped field can
        // be found.
        var searchResults = GetLdapSearchResults(settings, connection, constraints, null);

        // Only the first entry is mapped; further matches are ignored.
        if (searchResults.HasMore())
        {
            var nextEntry = searchResults.Next();

            ldap.Dn = nextEntry.Dn;

            var dict = GetAttributes(settings.Mapping);

            var attrSet = nextEntry.GetAttributeSet();
            var attributesEnumerator = attrSet.GetEnumerator();
            var builder = new StringBuilder(1020);
            while (attributesEnumerator.MoveNext())
            {
                var attrib = (LdapAttribute)attributesEnumerator.Current;
                if (attrib != null)
                {
                    // Values of attributes whose name contains "password" are blanked, and other
                    // values are cut to their first 120 characters, so the log neither holds
                    // secrets nor grows without limit.
                    var value = attrib.Name.Contains("password", StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : attrib.StringValue;
                    builder.AppendLine(
                        $"User attribute:{attrib.Name}={(!string.IsNullOrWhiteSpace(value) && value.Length > 120 ? value.Substring(0, 120) : value)}");
                    MapAttributes(attrib, dict);
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                builder.AppendLine(
                    $"Mapped attribute:{string.Join(Environment.NewLine, dict.Select(x => $"{x.Value}"))}");
                _logger.LogInformation("{ToString}", builder.ToString());
            }

            // Order matters: MapRequest fills the request first, then roles and image are derived
            // from the same dictionary of matched attributes.
            MapRequest(request, dict);
            MapUserRoles(settings, ldap, dict, customerId);
            MapImage(ldap, dict);
            // Overwrites the principal-name value MapRequest may have put into LoginLdap with the
            // entry's DN.
            request.LoginLdap = nextEntry.Dn;
            // Falls back to the login for missing first and last names, so the request never has a
            // blank name when a login was mapped.
            if (string.IsNullOrWhiteSpace(request.FirstName))
            {
                request.FirstName = request.Login;
            }

            if (string.IsNullOrWhiteSpace(request.Surname))
            {
                request.Surname = request.Login;
            }

            // directReports holds the DNs of the user's direct reports; all of them are passed on
            // as subordinate DNs.
            if (dict.TryGetValue(FieldDirectReports, out var directReports))
            {
                ldap.SubordinatesDn = directReports.Values;
            }


            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Get contact Identificator {UId} with data: contact.Email:{ContactEmail}, ExternalId:{ContactExternalId};" +
                                       "Server:{SettingsServer};IsBlocked:{ContactIsBlocked}", uId, request.Email, request.ExternalId, settings.Server, request.IsBlocked);
            }
        }

        // A missing ExternalId is only logged; the caller still receives the object and must check
        // ExternalId itself.
        if (string.IsNullOrWhiteSpace(ldap?.User?.ExternalId))
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Ldap don't return user by Uid: {UId} Filter: {SettingsUserFilter}", uId, settings.UserFilter);
            }
        }
        return ldap;
    }

    /// <summary>
    /// When groups are enabled, resolves each group value on the user (from the explicit group
    /// attribute, memberOf or member) to a role through the cache-backed GetRole. Values that
    /// resolve to nothing are skipped.
    /// </summary>
    private void MapUserRoles(LdapSettingsModel settings, AddLdapUser result, Dictionary<string, LdapAttributeModel> dict, int customerId)
    {
        if (settings.GroupEnabled)
        {
            List<string> groups = null;
            // The three sources are checked in turn and a later non-empty one replaces the
            // earlier: member wins over memberOf, which wins over the explicit field.
            // GetAttributes only creates either the explicit entry or the other two.
            if (dict.TryGetValue(FieldGroupMemberField, out var groupsMemberField) &&
                groupsMemberField.Values.FastAny())
            {
                groups = dict[FieldGroupMemberField].Values;
            }

            if (dict.TryGetValue(FieldGroupMemberAdField, out var groupsMemberAdField) &&
                groupsMemberAdField.Values.FastAny())
            {
                groups = dict[FieldGroupMemberAdField].Values;
            }

            if (dict.TryGetValue(FieldGroupMemberIpaField, out var groupsMemberIpaField) &&
                groupsMemberIpaField.Values.FastAny())
            {
                groups = dict[FieldGroupMemberIpaField].Values;
            }

            // groups stays null when no source had values; FastAny is expected to treat that as
            // empty, so no role is looked up.
            if (groups.FastAny())
            {
                foreach (var role in groups)
                {
                    var roleResult = GetRole(settings, role, customerId);
                    if (roleResult != null)
                    {
                        result.Roles.Add(roleResult);
                    }
                }
            }
        }
    }

    /// <summary>
    /// An explicitly mapped image attribute takes precedence and returns at once. Otherwise
    /// jpegPhoto is used, and thumbnailPhoto replaces it when both are present.
    /// </summary>
    private static void MapImage(AddLdapUser result, Dictionary<string, LdapAttributeModel> dict)
    {
        if (dict.TryGetValue(FieldImage, out var attribute) &&
            !string.IsNullOrWhiteSpace(attribute.Value))
        {
            result.Image = GetImageBytes(attribute);
            return;
        }

        if (dict.TryGetValue(FieldJpegPhoto, out var jpegPhoto) &&
            !string.IsNullOrWhiteSpace(jpegPhoto.Value))
        {
            result.Image = GetImageBytes(jpegPhoto);
        }

        if (dict.TryGetValue(FieldThumbnailPhoto, out var thumbnailPhoto) &&
            !string.IsNullOrWhiteSpace(thumbnailPhoto.Value))
        {
            result.Image = GetImageBytes(thumbnailPhoto);
        }
    }

    /// <summary>
    /// Tries the value as Base64 first, using a buffer as long as the text since decoded data is
    /// always shorter. If that fails it falls back to the raw bytes captured from the attribute.
    /// </summary>
    private static byte[] GetImageBytes(LdapAttributeModel attr)
    {
        Span<byte> data = new byte[attr.Value.Length];
        if (Convert.TryFromBase64String(attr.Value, data, out var _))
        {
            return data.ToArray();
        }

        return attr.BytesValue;
    }

    /// <summary>
    /// Reads users matching UserFilter and hands them to the action in batches of batchSize, plus
    /// one final call with any remainder. The loop keeps requesting pages only while the results
    /// report a total count that has not yet been reached.
    /// </summary>
    public void GetAllUsers(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        var data = new List<AddAdminUserRequest>();
        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        using var connection = GetLdapConnection(settings);

        var cntRead = 0;
        int? cntTotal = null;
        var curPage = 0;
        // Page counter and size are logged and passed on; each search itself uses the
        // paged-results control built in SearchLdapSearchResults.
        var pageSize = 100;
        do
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Get all users pageSize {PageSize} currentPage {CurPage}; UserFilter:{SettingsUserFilter}", pageSize, curPage, settings.UserFilter);
            }

            // data is passed by ref because ParseSearchResult replaces the list after every full
            // batch; cntRead carries over between pages.
            var results = SearchLdapSearchResults(settings, action, batchSize, curPage, pageSize, connection, cntTotal,
                null, ref cntRead, ref data);
            curPage += 1;
            // The total comes from a virtual-list-view response control. Searches without one give
            // null, which ends the loop after the first pass.
            cntTotal = GetTotalCount(results as LdapSearchResults);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Found users {UsersCount} pageSize {PageSize} currentPage {CurPage}; UserFilter:{SettingsUserFilter};cntTotal:{CntTotal}",
                    data.Count, pageSize,
                    curPage, settings.UserFilter, cntTotal);
            }

            if (cntTotal == null)
            {
                break;
            }
        } while (cntRead < cntTotal);

        // Flushes the last partial batch. With 250 users and batch size 100, the action receives
        // 100, 100 and then 50.
        if (data.FastAny())
        {
            action.Invoke(data);
        }
    }

    /// <summary>
    /// Lists the unique ids of users matching UserFilter, optionally only those changed since
    /// changeDate, and passes them to the action in batches. Referral-following settings use simple
    /// paging. Otherwise a sorted virtual-list search is used, falling back to a large paged search
    /// when the server rejects the control.
    /// </summary>
    public void GetAllUIds(LdapSettingsModel settings, Action<List<string>> action, int batchSize, DateTime? changeDate)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        var data = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        // Adds a lower bound on the change timestamp when changeDate is given, unless the filter
        // mentions memberof; see GetUserDateFilter.
        var filter = GetUserDateFilter(settings.UserFilter, changeDate, settings.Mapping);

        using var connection = GetLdapConnection(settings);
        // Referral setting from the settings, or from the message settings when unset, decides the
        // paging strategy.
        if (settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService))
        {
            var pageSize = 100;
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get all users pageSize {PageSize}  Filter:{Filter}", pageSize, filter);
                }

                var constraints = new LdapSearchConstraints();
                constraints.ReferralFollowing = true;
                // All ids are collected in memory first; the action is only called after the whole
                // paged search finishes.
                var result = GetAllUserIdsBySimplePaging(connection, settings, filter, constraints, pageSize);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Returned all users pageSize {PageSize}  Filter:{Filter}; Count:{UidsCount};pageSize:{I}", pageSize, filter, result.Count, pageSize);
                }

                var skip = 0;

                // Slices the collected ids into batches; 250 ids with batch size 100 give calls
                // with 100, 100 and 50, after which the empty slice stops the loop. A batch size
                // of 0 yields an empty first slice, so the action is never called.
                var items = result.Take(batchSize).ToList();
                while (items.FastAny())
                {
                    action.Invoke(items);
                    skip += batchSize;
                    items = result.Skip(skip).Take(batchSize).ToList();
                }

                return;
            }
            catch (LdapException e)
            {
                _logger.LogError(e, "Error DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server,
                    e.Message);
                throw;
            }
        }

        {
            // Path used when referrals are not followed; pages are requested through a
            // virtual-list-view control.
            var pageSize = 100;
            var curPage = 0;
            int? cntTotal = null;
            var cntRead = 0;
            do
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get all users pageSize {PageSize} currentPage {CurPage} Filter:{Filter}",
                        pageSize,
                        curPage, filter);
                }

                var constraints = new LdapSearchConstraints();
                // A virtual-list-view request needs a sort order, so entries are sorted by the
                // mapped surname attribute, or "sn", next to the list control for the current
                // page.
                constraints.SetControls(new LdapControl[]
                {
                    new LdapSortControl(new LdapSortKey(settings.Mapping?.SecondName ?? "sn"), true),
                    GetListControl(curPage, pageSize)
                });
                ILdapSearchResults results = null;
                try
                {
                    results = ProcessGetUIds(settings, filter, action, batchSize, connection, ref cntRead, cntTotal,
                        constraints, ref data);
                }
                catch (LdapException e)
                {
                    // The counter is reset before the retry, because the retry starts reading from
                    // the first entry again.
                    cntRead = 0;
                    _logger.LogError(e, "Error DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN,
                        settings.Server,
                        e.Message);
                    // Only this specific server message triggers the fallback to a paged-results
                    // control with a page size of 100000. Any other LdapException is logged and
                    // rethrown.
                    if (e.Message.Contains("Unavailable Critical Extension"))
                    {
                        constraints = new LdapSearchConstraints();
                        constraints.SetControls(GetListControl(100000));
                        results = ProcessGetUIds(settings, filter, action, batchSize, connection, ref cntRead, cntTotal,
                            constraints, ref data);
                    }
                    else
                    {
                        throw;
                    }
                }

                curPage += 1;
                // results can only be null here if both attempts produced nothing, in which case
                // cntTotal keeps its previous value.
                if (results != null)
                {
                    cntTotal = GetTotalCount(results as LdapSearchResults);
                }

                // Without a reported total there is no way to know more pages exist, so the loop
                // stops after this pass.
                if (cntTotal == null)
                {
                    break;
                }
            } while (cntRead < cntTotal);

            // Sends any ids left over after the last full batch.
            if (data.FastAny())
            {
                action.Invoke(data);
            }
        }
    }

    /// <summary>
    /// Runs a simple-paging search for the id attributes and converts every entry into its
    /// unique-id string. Entries that yield no id, or throw during conversion, become blank and are
    /// dropped from the returned list.
    /// </summary>
    private List<string> GetAllUserIdsBySimplePaging(LdapConnection connection, LdapSettingsModel settings, string filter, LdapSearchConstraints constraints, int pageSize)
    {
        var options = new SearchOptions(settings.DN, LdapConnection.SearchScopeSub, filter, GetUIdsFields(settings).ToArray(), false, constraints);
        var result = connection.SearchUsingSimplePaging(x =>
        {
            var uid = string.Empty;
            try
            {
                var attrSet = x.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var builder = new StringBuilder(1020);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;
                    if (attrib != null)
                    {
                        // Each attribute overwrites uid, so the id comes from the last non-null
                        // attribute returned. objectSid values are converted to SID text by
                        // GetUniqueId.
                        uid = GetUniqueId(attrib);
                        builder.AppendLine($"User attribute:{attrib?.Name}={uid}");
                    }
                }

                if (string.IsNullOrWhiteSpace(uid))
                {
                    _logger.LogWarning("Not found enique identificator for AD object");
                }
                // Both this return and the one after the catch give the caller a string; blanks
                // are filtered out by the Where below.
                return uid;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Order  GetAllUserIdsBySiplePaging item error, {ExMessage}", e.Message);
            }

            return uid;
        }, options, pageSize);
        return result.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    /// <summary>
    /// Reads entries from one search, adds each unique id to result, and calls the action whenever
    /// the list reaches batchSize. It returns the search results so the caller can read the total
    /// count from the response controls.
    /// </summary>
    private ILdapSearchResults ProcessGetUIds(LdapSettingsModel settings, string filter,
        Action<List<string>> action,
        int batchSize, LdapConnection connection, ref int cntRead, int? cntTotal, LdapSearchConstraints constraints,
        ref List<string> result)
    {
        var fields = GetUIdsFields(settings);
        var searchResults = connection.Search(settings.DN, LdapConnection.SearchScopeSub, filter, fields.ToArray(),
            false, constraints);

        // Stops when the server has no more entries or when the known total has been reached; with
        // a null total only the server decides.
        while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
        {
            // The counter grows before reading, so an entry that throws a referral exception still
            // counts toward the total.
            cntRead += 1;

            try
            {
                var nextEntry = searchResults.Next();
                var attrSet = nextEntry.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var uid = string.Empty;
                var builder = new StringBuilder(1020);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;
                    // The id comes from the last attribute of the entry; only the id attributes
                    // from GetUIdsFields were requested.
                    uid = GetUniqueId(attrib);
                    builder.AppendLine($"User attribute:{attrib.Name}={uid}");
                }
                
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("ProcessGetUIds: {StringBuilder}", builder);
                }

                if (!string.IsNullOrWhiteSpace(uid))
                {
                    result.Add(uid);
                }
                else
                {
                    _logger.LogWarning("Not found enique identificator for AD object");
                }

                // Flushes on an exact match and swaps in a new list through the ref parameter, so
                // the caller's data variable always holds only the unflushed ids.
                if (result.Count == batchSize)
                {
                    action.Invoke(result);
                    result = new List<string>(batchSize);
                }
            }
            catch (LdapReferralException e)
            {
                // Referral failures for a single entry are logged and the loop continues with the
                // next entry.
                _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
            }
        }

        return searchResults;
    }

    /// <summary>
    /// Returns the configured UId attribute, lowered, or the full SidFields list when none is
    /// configured. It reads settings.Mapping without a null check.
    /// </summary>
    private static List<string> GetUIdsFields(LdapSettingsModel settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.Mapping.UId))
        {
            return new List<string> { settings.Mapping.UId.ToLowerInvariantLocal() };
        }

        return SidFields.ToList();
    }

    /// <summary>
    /// Lists groups under GroupDn matching GroupFilter, optionally only those changed since
    /// changeDate, maps each to a role and stores them all in the role cache. It returns an empty
    /// list when groups are disabled.
    /// </summary>
    public List<AdminAddRoleToUser> GetAllRoles(LdapSettingsModel settings, bool isLoadMembers, int customerId, DateTime? changeDate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.GroupEnabled)
        {
            return new List<AdminAddRoleToUser>();
        }

        // Both the group search base and the group filter must be set; the message is the same as
        // for an empty user DN.
        if (string.IsNullOrWhiteSpace(settings.GroupDn) || string.IsNullOrEmpty(settings.GroupFilter))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Start sync roles {SettingsServer};{SettingsGroupDn}", settings.Server,
                settings.GroupDn);
        }

        using var connection = GetLdapConnection(settings);
        // With isLoadMembers the attribute list is null, which requests all attributes including
        // members. Otherwise only the mapped group attributes are requested, without the member
        // attribute.
        var attributes = isLoadMembers
            ? null
            : GetAttributes(settings.GroupMapping)?.Select(x => x.Value.FromName)
                  .Except(new[] { settings.GroupMapping.Member?.ToLowerInvariantLocal() })
                  .Distinct()
                  .Where(x => !string.IsNullOrWhiteSpace(x))
                  .ToArray();
        var attr = attributes?.ToList();
        if (attr != null)
        {
            // modifyTimeStamp is always requested in the restricted case, alongside the mapped
            // attributes.
            attr.Add("modifyTimeStamp");
            attributes = attr.ToArray();
        }

        var constraints = new LdapSearchConstraints();
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        var filter = GetGroupDateFilter(settings.GroupFilter, changeDate, settings.GroupMapping);
        // Simple-paging search with a page size of 100. Each entry is turned into a role inside
        // the callback, and roles without a DN are dropped afterwards.
        var roles = connection.SearchUsingSimplePaging(x =>
        {
            var role = new AdminAddRoleToUser();
            try
            {
                // The DN is lowered before it is used as a role key, so lookups with differently
                // cased DNs share one entry.
                role.Dn = x.Dn.ToLowerInvariantLocal();
                var dict = GetAttributes(settings.GroupMapping);
                var attrSet = x.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var builder = new StringBuilder(1024);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;
                    builder.AppendLine($"{attrib.Name}={attrib.StringValue}");

                    MapAttributes(attrib, dict);
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Group Attributes:{StringBuilder}", builder);
                }

                MapGroupRequest(role, dict);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Get role  with data: name:{Name}, ExternalId:{Uid};GroupFilter:{SettingsGroupFilter};DN:{Dn}",
                        role.Name, role.Uid, settings.GroupFilter, role.Dn);
                }

                // A role without Uid is only logged; it stays in the returned list and is cached
                // like the others.
                if (string.IsNullOrEmpty(role.Uid))
                {
                    _logger.LogWarning("Do not sync role: {Uid}", role.Uid);
                }
            }
            catch (LdapReferralException ex)
            {
                // A referral failure leaves the role partly filled; it is kept if its DN was
                // already set.
                _logger.LogError(ex, "LdapReferralException exception, {ExMessage}", ex.Message);
            }

            return role;
        }, new SearchOptions(settings.GroupDn, LdapConnection.SearchScopeSub, filter, attributes, false, constraints), 100)
            .Where(x => !string.IsNullOrWhiteSpace(x.Dn)).ToList();

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Sync roles {SettingsServer};{SettingsGroupDn}; Filter={Filter}. Found:{RolesCount}", settings.Server,
                settings.GroupDn,
                filter, roles.Count);
        }

        // Caches every returned role, so later user reads resolve their groups without a directory
        // query.
        SetRolesCache(roles, customerId);
        return roles;
    }

    /// <summary>
    /// Reads the member attribute of the group at dn and returns a role holding those member
    /// values, or null when the search returns nothing.
    /// </summary>
    public AdminAddRoleToUser GetRoleMembers(LdapSettingsModel settings, string dn)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(dn))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        AdminAddRoleToUser roleResult = null;
        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        // Only the mapped member attribute is requested; a null Member mapping puts a null name
        // into this array.
        string[] attributes =
        {
            settings.GroupMapping.Member
        };
        // Searches from the group DN itself with a null filter, so the group entry and any entries
        // below it are returned.
        var results = connection.Search(dn, LdapConnection.SearchScopeSub, null, attributes, false, constraints);
        // A fresh role is built for every returned entry, so the members of the last entry are
        // what the method returns.
        while (results.HasMore())
        {
            roleResult = new AdminAddRoleToUser
            {
                Dn = dn,
                Members = new List<string>()
            };
            try
            {
                var result = results.Next();

                var dict = GetAttributes(settings.GroupMapping);
                var attrSet = result.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var builder = new StringBuilder(1020);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;

                    if (attrib != null)
                    {
                        builder.AppendLine($"User attribute:{attrib.Name}={attrib.StringValue}");
                        MapAttributes(attrib, dict);
                    }
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}", builder.ToString());
                }

                MapGroupRequest(roleResult, dict);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get members count {MembersCount} for group DN {Dn}",
                        roleResult.Members.Count,
                        dn);
                }
            }
            catch (LdapReferralException ex)
            {
                _logger.LogError(ex, "LdapReferralException exception, {ExMessage}", ex.Message);
            }
        }

        return roleResult;
    }

    /// <summary>
    /// Keys each role by its user-member value when present, otherwise by its DN, scoped to the
    /// customer. This matches the group value GetRole receives from a user's memberOf or member
    /// attribute.
    /// </summary>
    private void SetRolesCache(List<AdminAddRoleToUser> roles, int customerId)
    {
        foreach (var role in roles)
        {
            var roleKey = _roleKey(string.IsNullOrWhiteSpace(role.UserMemberField) ? role.Dn : role.UserMemberField,
                customerId);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Set role in cache {Key} ", roleKey);
            }

            // Each cached role expires after the span given by 3600 in the cache's own unit, after
            // which GetRole reloads it from the directory.
            _rolesCache.SetValue(roleKey, role, 3600);
        }
    }

    /// <summary>
    /// Runs one user search under settings.DN with a paged-results control of allQueryLimit
    /// entries, or 100000 when null, and parses the results into batched requests. Directory errors
    /// are logged with the DN and server and rethrown.
    /// </summary>
    private ILdapSearchResults SearchLdapSearchResults(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action,
        int batchSize, int curPage, int pageSize, LdapConnection connection, int? cntTotal, int? allQueryLimit,
        ref int cntRead,
        ref List<AddAdminUserRequest> requests, bool add = false)
    {
        ILdapSearchResults results;
        try
        {
            var constraints = new LdapSearchConstraints();
            constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
            constraints.SetControls(GetListControl(allQueryLimit ?? 100000));
            results = GetLdapSearchResults(settings, connection, constraints, null);

            // Parsing happens inside the try, so LdapExceptions raised while reading entries are
            // also logged here.
            ParseSearchResult(settings, action, batchSize, cntTotal, ref cntRead, ref requests, add, results);
        }
        catch (LdapException e)
        {
            _logger.LogError(e, "DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server,
                e.Message);
            throw;
        }

        return results;
    }

    /// <summary>
    /// Turns each search entry into an AddAdminUserRequest and collects the requests. The action
    /// gets the list each time it reaches batchSize and a fresh list is swapped in through the ref
    /// parameter. cntRead counts entries across calls and limits reading to cntTotal when one is
    /// known.
    /// </summary>
    private void ParseSearchResult(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize, int? cntTotal, ref int cntRead,
        ref List<AddAdminUserRequest> requests, bool add, ILdapSearchResults searchResults)
    {
        while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
        {
            cntRead += 1;

            try
            {
                var nextEntry = searchResults.Next();

                var request = new AddAdminUserRequest
                {
                    UserStatus = UserStatus.Guest
                };

                ApplyPhoneMappingOptions(request, settings.Mapping);

                var dict = GetAttributes(settings.Mapping);
                var attrSet = nextEntry.GetAttributeSet();
                var attributesEnumerator = attrSet.GetEnumerator();
                var builder = new StringBuilder(1020);
                while (attributesEnumerator.MoveNext())
                {
                    var attrib = (LdapAttribute)attributesEnumerator.Current;
                    var value = attrib.StringValue;
                    // Attribute values whose name contains "password" are blanked in the log line;
                    // the real value still goes to MapAttributes.
                    if (attrib.Name.Contains("password", StringComparison.OrdinalIgnoreCase))
                    {
                        value = string.Empty;
                    }

                    builder.AppendLine($"User attribute:{attrib.Name}={value}");
                    MapAttributes(attrib, dict);
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{StringBuilder}", builder);
                }

                MapRequest(request, dict);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Get contact number {CntRead} with data: contact.Email:{ContactEmail}, ExternalId:{ContactExternalId};Server:{SettingsServer}",
                        cntRead, request.Email, request.ExternalId, settings.Server);
                }

                // Entries without an ExternalId are normally skipped, because they cannot be
                // matched to an account later; add=true keeps them, as CheckMapping needs.
                if (add || !string.IsNullOrEmpty(request.ExternalId))
                {
                    requests.Add(request);
                }
                else
                {
                    _logger.LogWarning("Do not sync contact: {ContactEmail}", request.Email);
                }

                // The check uses ==, so a batch size of 0 never triggers a flush here and
                // everything is left to the caller's final call.
                if (requests.Count == batchSize)
                {
                    action.Invoke(requests);
                    requests = new List<AddAdminUserRequest>();
                }
            }
            catch (LdapReferralException e)
            {
                _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
            }
        }
    }

    /// <summary>
    /// Searches the subtree under settings.DN using settings.UserFilter; a null attribute list
    /// returns all attributes.
    /// </summary>
    private static ILdapSearchResults GetLdapSearchResults(LdapSettingsModel settings, LdapConnection connection, LdapSearchConstraints constraints, string[] attributes)
    {
        return connection.Search(settings.DN, LdapConnection.SearchScopeSub, settings.UserFilter,
            attributes, false, constraints);
    }

    /// <summary>
    /// Opens a connection and binds it with the service account from the settings. The caller owns
    /// the returned connection and must dispose it.
    /// </summary>
    private LdapConnection GetLdapConnection(LdapSettingsModel settings)
    {
        var con = GetConnection(settings);
        con.Bind(settings.Login, settings.Password);
        return con;
    }

    /// <summary>
    /// Adds a lower bound on the change timestamp when changeDate is set, using the mapped
    /// ChangeDate attribute or modifyTimeStamp. For filter F and attribute T the result is
    /// "(&amp;F(T&gt;=time))" with the time in AdTimeFormat.
    /// </summary>
    private static string GetUserDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingModel mapping)
    {
        if (changeDate.HasValue && !string.IsNullOrWhiteSpace(filter) &&
            !filter.ToLowerInvariantLocal().Contains("memberof"))
        {
            var modifyTimestampField = string.IsNullOrWhiteSpace(mapping.ChangeDate)
                ? ModifyTimestampField
                : mapping.ChangeDate;
            filter = $"(&{filter}({modifyTimestampField}>={changeDate.Value.ToString(AdTimeFormat)}))";
        }

        return filter;
    }

    /// <summary>
    /// Same wrapping as GetUserDateFilter, but applied to any group filter whenever changeDate is
    /// set.
    /// </summary>
    private static string GetGroupDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingGroupModel mapping)
    {
        if (changeDate.HasValue)
        {
            var modifyTimestampField =
                string.IsNullOrWhiteSpace(mapping.ChangeDate) ? ModifyTimestampField : mapping.ChangeDate;
            filter = $"(&{filter}({modifyTimestampField}>={changeDate.Value.ToString(AdTimeFormat)}))";
        }

        return filter;
    }

    /// <summary>
    /// Creates and connects a connection without binding, so the caller chooses whose credentials
    /// to bind with.
    /// </summary>
    private LdapConnection GetConnection(LdapSettingsModel settings)
    {
        var connection = new LdapConnection();
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start connect to {SettingsServer}", settings.Server);
        }

        // SSL is switched on only when UseSsl is explicitly true; null counts as off.
        if (settings.UseSsl == true)
        {
            connection.SecureSocketLayer = true;
        }

        // Both a null and a zero port fall back to 389.
        var port = settings.Port ?? 389;
        if (port == 0)
        {
            port = 389;
        }

        // Connection timeout of 2000 in the Novell client's unit, set before Connect so it applies
        // to the connect attempt.
        connection.ConnectionTimeout = 2000;
        connection.Connect(settings.Server, port);
        return connection;
    }

    /// <summary>
    /// Checks connectivity and the service-account bind. A failed bind throws from
    /// GetLdapConnection; a bind that leaves the connection unauthenticated raises a BadRequest
    /// ApiException.
    /// </summary>
    public void Test(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        constraints.SetControls(new LdapControl[] { new LdapSortControl(new LdapSortKey("sn"), true), GetListControl(0, 10) });
        if (!connection.Bound)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.LDAP_NOT_AUTHENTICATED,
                "LDAP " + settings.Login + " has not been Authenthicated");
        }
    }

    /// <summary>
    /// Returns the entry count reported by a virtual-list-view response control, or null when there
    /// are no response controls or none of that type.
    /// </summary>
    private static int? GetTotalCount(LdapSearchResults results)
    {
        if (results?.ResponseControls != null)
        {
            // SingleOrDefault throws if more than one virtual-list-view response is present.
            var responseVlvControl = results.ResponseControls.Select(c => new { c, a = c as LdapVirtualListResponse })
                .Where(a => a.a != null).Select(a => a.a).SingleOrDefault();
            if (responseVlvControl != null)
            {
                return responseVlvControl.ContentCount;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a virtual-list-view request for one page with a 1-based offset. Page 2 with size 100
    /// gives offset 201 and 99 entries after it, so entries 201 to 300.
    /// </summary>
    private static LdapControl GetListControl(int page, int pageSize)
    {
        var beforeCount = 0;
        var afterCount = pageSize - 1;
        var offset = page * pageSize + 1;
        var contentCount = 0;
        return new LdapVirtualListControl(offset, beforeCount, afterCount, contentCount);
    }

    /// <summary>
    /// Simple paged-results control asking for pageSize entries per page, with no cookie, so it
    /// always starts from the beginning.
    /// </summary>
    private static LdapControl GetListControl(int pageSize)
    {
        return new SimplePagedResultsControl(pageSize, null);
    }

    /// <summary>
    /// Collects every batch into one list, using a batch size of 100, and returns it once all users
    /// have been read.
    /// </summary>
    public IEnumerable<AddAdminUserRequest> GetAllUsers(LdapSettingsModel settings)
    {
        var result = new List<AddAdminUserRequest>();
        GetAllUsers(settings, result.AddRange, 100);
        return result;
    }

    /// <summary>
    /// Attributes requested during login: mapped names when present, else the usual defaults. Phone
    /// attributes are added only when mapped, and displayname always.
    /// </summary>
    private static IEnumerable<string> AdFields(LdapFieldsMappingModel mapping)
    {
        var fieldsLst = new List<string>();
        var hasMapping = mapping != null;

        fieldsLst.Add(hasMapping && !string.IsNullOrEmpty(mapping.FirstName) ? mapping.FirstName : "givenname");
        fieldsLst.Add(hasMapping && !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName : "sn");
        fieldsLst.Add("displayname");
        fieldsLst.Add(hasMapping && !string.IsNullOrEmpty(mapping.Email) ? mapping.Email : "mail");
        if (hasMapping && HasMappingField(mapping.Phone))
        {
            fieldsLst.Add(mapping.Phone);
        }

        if (hasMapping && HasMappingField(mapping.AdditionalPhoneNumber))
        {
            fieldsLst.Add(mapping.AdditionalPhoneNumber);
        }

        fieldsLst.Add(hasMapping && !string.IsNullOrEmpty(mapping.Login) ? mapping.Login : "samaccountname");
        fieldsLst.Add(hasMapping && !string.IsNullOrEmpty(mapping.PrincipalName) ? mapping.PrincipalName : "userprincipalname");
        return fieldsLst;
    }
    /// <summary>
    /// Keys and model names used in the user attribute dictionary. MapRequest compares
    /// LdapAttributeModel.Name against them, so a changed value must be changed everywhere it is
    /// compared.
    /// </summary>
    private const string FieldUId = "UId";
    private const string FieldAdUId = "AdUId";
    private const string FieldIpaUId = "IpaUId";
    private const string FieldIpaUniqueId = "ipaUniqueID";
    private const string FieldUidNumber = "uidNumber";
    /// <summary>
    /// Directory attributes that may carry a unique id when no UId is mapped. A new array is built
    /// on every access.
    /// </summary>
    private static string[] SidFields => new[] { "objectsid", "ipantsecurityidentifier", "ipauniqueid", FieldUidNumber, "uid" };
    private const string FieldFirstName = "FirstName";
    private const string FieldSecondName = "SecondName";
    private const string FieldMiddleName = "MiddleName";
    private const string FieldPhone = "Phone";
    private const string FieldPhoneNumber = "PhoneNumber";
    private const string FieldLogin = "Login";
    private const string FieldPrincipalName = "PrincipalName";
    private const string FieldEmail = "Email";
    private const string FieldBlocked = "IsBlocked";
    private const string FieldCity = "City";
    private const string FieldOrg = "Organization";
    private const string FieldPosition = "IsPosition";
    private const string FieldManager = "Manager";
    private const string FieldMember = "Member";
    private const string FieldImage = "Image";
    private const string FieldThumbnailPhoto = "AdImage";
    private const string FieldJpegPhoto = "IpaImage";
    private const string FieldDirectReports = "DirectReports";
    private const string FieldDepartment = "department";
    private const string FieldNotes = "notes";
    private const string FieldTeamNumber = "teamnumber";
    private const string FieldLinkEmail = "linkemail";

    /// <summary>
    /// Phone fields are updated only when the mapping names them, so an unmapped phone never clears
    /// a stored number.
    /// </summary>
    private static void ApplyPhoneMappingOptions(AddAdminUserRequest contact, LdapFieldsMappingModel mapping)
    {
        contact.ShouldUpdatePhone = HasMappingField(mapping?.Phone);
        contact.ShouldUpdateAdditionalPhoneNumber = HasMappingField(mapping?.AdditionalPhoneNumber);
    }

    private static bool HasMappingField(string field)
    {
        return !string.IsNullOrWhiteSpace(field);
    }

    /// <summary>
    /// Builds the per-entry dictionary of user fields to match. Each entry names the target field
    /// and the lowered source expression, which may be a plain attribute, a "{attr}" template, an
    /// "attr[n]" index, or an "attr==value" or "attr!=value" test. A new dictionary is needed for
    /// every entry because matching changes it.
    /// </summary>
    private static Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingModel mapping)
    {
        var dict = new Dictionary<string, LdapAttributeModel>(10);

        if (mapping == null)
        {
            return dict;
        }

        // A mapped UId replaces the whole list of id sources; otherwise every known SID and IPA id
        // attribute is tried.
        if (!string.IsNullOrWhiteSpace(mapping.UId))
        {
            dict[FieldUId] = new LdapAttributeModel
            {
                Name = FieldUId,
                FromName = mapping.UId.ToLowerInvariantLocal()
            };
        }
        else
        {
            dict[FieldAdUId] = new LdapAttributeModel
            {
                Name = FieldAdUId,
                FromName = "objectSid".ToLowerInvariantLocal()
            };

            dict[FieldIpaUId] = new LdapAttributeModel
            {
                Name = FieldIpaUId,
                FromName = "ipaNTSecurityIdentifier".ToLowerInvariantLocal()
            };
            dict[FieldIpaUniqueId] = new LdapAttributeModel
            {
                Name = FieldIpaUniqueId,
                FromName = FieldIpaUniqueId.ToLowerInvariantLocal()
            };
            dict[FieldUidNumber] = new LdapAttributeModel
            {
                Name = FieldIpaUniqueId,
                FromName = FieldUidNumber.ToLowerInvariantLocal()
            };
            dict["uid"] = new LdapAttributeModel
            {
                Name = FieldUId,
                FromName = "uid".ToLowerInvariantLocal()
            };
        }

        // Notes default to description and the department to an attribute of the same name.
        dict[FieldNotes] = new LdapAttributeModel
        {
            Name = FieldNotes,
            FromName = !string.IsNullOrEmpty(mapping.Notes) ? mapping.Notes.ToLowerInvariantLocal() : "description"
        };

        dict[FieldSecondName] = new LdapAttributeModel
        {
            Name = FieldSecondName,
            FromName = !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName.ToLowerInvariantLocal() : "sn"
        };

        // Default middle name is the third whitespace-separated word of cn.
        dict[FieldMiddleName] = new LdapAttributeModel
        {
            Name = FieldMiddleName,
            FromName = !string.IsNullOrEmpty(mapping.MiddleName)
                ? mapping.MiddleName.ToLowerInvariantLocal()
                : "cn[2]"
        };

        // Default first name is the first whitespace-separated word of givenname.
        dict[FieldFirstName] = new LdapAttributeModel
        {
            Name = FieldFirstName,
            FromName = !string.IsNullOrEmpty(mapping.FirstName)
                ? mapping.FirstName.ToLowerInvariantLocal()
                : "givenname[0]"
        };

        if (HasMappingField(mapping.Phone))
        {
            dict[FieldPhone] = new LdapAttributeModel
            {
                Name = FieldPhone,
                FromName = mapping.Phone.ToLowerInvariantLocal()
            };
        }

        if (HasMappingField(mapping.AdditionalPhoneNumber))
        {
            dict[FieldPhoneNumber] = new LdapAttributeModel
            {
                Name = FieldPhoneNumber,
                FromName = mapping.AdditionalPhoneNumber.ToLowerInvariantLocal()
            };
        }

        dict[FieldLogin] = new LdapAttributeModel
        {
            Name = FieldLogin,
            FromName = !string.IsNullOrEmpty(mapping.Login) ? mapping.Login.ToLowerInvariantLocal() : "samaccountname"
        };

        dict[FieldDepartment] = new LdapAttributeModel
        {
            Name = FieldDepartment,
            FromName = !string.IsNullOrEmpty(mapping.Department)
                ? mapping.Department.ToLowerInvariantLocal()
                : FieldDepartment
        };

        dict[FieldPrincipalName] = new LdapAttributeModel
        {
            Name = FieldPrincipalName,
            FromName = !string.IsNullOrEmpty(mapping.PrincipalName)
                ? mapping.PrincipalName.ToLowerInvariantLocal()
                : "userprincipalname"
        };

        dict[FieldEmail] = new LdapAttributeModel
        {
            Name = FieldEmail,
            FromName = !string.IsNullOrEmpty(mapping.Email) ? mapping.Email.ToLowerInvariantLocal() : "mail"
        };
        if (!string.IsNullOrWhiteSpace(mapping.Organization))
        {
            dict[FieldOrg] = new LdapAttributeModel
            {
                Name = FieldOrg,
                FromName = mapping.Organization.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.City))
        {
            dict[FieldCity] = new LdapAttributeModel
            {
                Name = FieldCity,
                FromName = mapping.City.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.Position))
        {
            dict[FieldPosition] = new LdapAttributeModel
            {
                Name = FieldPosition,
                FromName = mapping.Position.ToLowerInvariantLocal()
            };
        }

        // manager is always matched; its value is the manager's DN, which MapRequest stores as
        // ManagerLdapLogin.
        dict[FieldManager] = new LdapAttributeModel
        {
            Name = FieldManager,
            FromName = "manager".ToLowerInvariantLocal()
        };
        // The blocked flag uses the IsDeleted mapping as its source; the value is interpreted by
        // TryParseBlockedValid.
        if (!string.IsNullOrWhiteSpace(mapping.IsDeleted))
        {
            dict[FieldBlocked] = new LdapAttributeModel
            {
                Name = FieldBlocked,
                FromName = mapping.IsDeleted.ToLowerInvariantLocal()
            };
        }

        // An explicit group attribute replaces the two defaults, memberOf and member; MapUserRoles
        // reads whichever entries exist.
        if (!string.IsNullOrWhiteSpace(mapping.GroupMember))
        {
            dict[FieldGroupMemberField] = new LdapAttributeModel
            {
                Name = FieldInUserMemberAdField,
                FromName = mapping.GroupMember.ToLowerInvariantLocal()
            };
        }
        else
        {
            dict[FieldGroupMemberAdField] = new LdapAttributeModel
            {
                Name = FieldInUserMemberAdField,
                FromName = "memberOf".ToLowerInvariantLocal()
            };
            dict[FieldGroupMemberIpaField] = new LdapAttributeModel
            {
                Name = FieldInUserMemberIpaField,
                FromName = "member".ToLowerInvariantLocal()
            };
        }

        // An explicit image attribute replaces the two default photo attributes.
        if (!string.IsNullOrWhiteSpace(mapping.Image))
        {
            dict[FieldImage] = new LdapAttributeModel
            {
                Name = FieldImage,
                FromName = mapping.Image.ToLowerInvariantLocal()
            };
        }
        else
        {
            dict[FieldThumbnailPhoto] = new LdapAttributeModel
            {
                Name = FieldThumbnailPhoto,
                FromName = "thumbnailPhoto".ToLowerInvariantLocal()
            };
            dict[FieldJpegPhoto] = new LdapAttributeModel
            {
                Name = FieldJpegPhoto,
                FromName = "jpegPhoto".ToLowerInvariantLocal()
            };
        }

        dict[FieldDirectReports] = new LdapAttributeModel
        {
            Name = FieldDirectReports,
            FromName = "directReports".ToLowerInvariantLocal()
        };

        if (!string.IsNullOrWhiteSpace(mapping.TeamNumber))
        {
            dict[FieldTeamNumber] = new LdapAttributeModel
            {
                Name = FieldTeamNumber,
                FromName = mapping.TeamNumber.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.LinkEmail))
        {
            dict[FieldLinkEmail] = new LdapAttributeModel
            {
                Name = FieldLinkEmail,
                FromName = mapping.LinkEmail.ToLowerInvariantLocal()
            };
        }

        return dict;
    }

    /// <summary>
    /// Group counterpart of GetAttributes. Only mapped fields are added, except that the
    /// user-member field defaults to distinguishedName, which GetRole relies on to key roles by DN.
    /// </summary>
    private static Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingGroupModel mapping)
    {
        var dict = new Dictionary<string, LdapAttributeModel>(10);

        if (mapping == null)
        {
            return dict;
        }

        if (!string.IsNullOrWhiteSpace(mapping.Uid))
        {
            dict[FieldUid] = new LdapAttributeModel
            {
                Name = FieldUid,
                FromName = mapping.Uid.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.Description))
        {
            dict[FieldDescription] = new LdapAttributeModel
            {
                Name = FieldDescription,
                FromName = mapping.Description.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.Member))
        {
            dict[FieldMember] = new LdapAttributeModel
            {
                Name = FieldMember,
                FromName = mapping.Member.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.Name))
        {
            dict[FieldName] = new LdapAttributeModel
            {
                Name = FieldName,
                FromName = mapping.Name.ToLowerInvariantLocal()
            };
        }

        if (!string.IsNullOrWhiteSpace(mapping.UserMemberField))
        {
            dict[FieldInUserMemberField] = new LdapAttributeModel
            {
                Name = FieldInUserMemberField,
                FromName = mapping.UserMemberField.ToLowerInvariantLocal()
            };
        }
        else
        {
            dict[FieldInUserMemberAdField] = new LdapAttributeModel
            {
                Name = FieldInUserMemberAdField,
                FromName = "distinguishedName".ToLowerInvariantLocal()
            };
        }

        return dict;
    }

    /// <summary>
    /// Offers one directory attribute to every dictionary entry not yet marked Found. A list copy
    /// of the values is iterated while MatchAttributes changes the entries themselves.
    /// </summary>
    private static void MapAttributes(LdapAttribute attribute, Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        // The attribute name is lowered, because every FromName was lowered when the dictionary
        // was built.
        var name = attribute.Name.ToLowerInvariantLocal();
        var allCases = mapping.Values.ToList();
        foreach (var m in allCases)
        {
            if (!m.Found)
            {
                MatchAttributes(attribute, m, name);
            }
        }
    }

    /// <summary>
    /// Matches one attribute against one dictionary entry. The branches are tried in order: a
    /// "{name}" template, a "name[n]" index, a "==" test, a "!=" test, then plain equality of the
    /// attribute name and FromName. Matching changes m, so an entry built for one directory entry
    /// cannot be reused for another.
    /// </summary>
    private static void MatchAttributes(LdapAttribute attribute, LdapAttributeModel m, string name)
    {
        if (attribute == null)
        {
            return;
        }

        var fromName = m.FromName;
        // Values is created lazily so every branch can append.
        m.Values ??= new List<string>();
        var fromNamePattern = "{" + name + "}";
        {
            var fromNameArrayPattern = name + "[";
            // Template case: each value replaces the placeholder, and the result is written back
            // into FromName so other attributes can fill the remaining placeholders. For
            // "{givenname} {sn}", givenname "Ann" leaves "Ann {sn}" unfound until sn arrives.
            if (fromName.Contains(fromNamePattern))
            {
                foreach (var attributeString in attribute.StringValueArray)
                {
                    var value = fromName.Replace(fromNamePattern, attributeString);
                    m.FromName = value;
                    m.Value = value;
                    // An entry counts as Found only once no '{' is left in the expression.
                    m.Found = !m.FromName.Contains("{");
                    m.Values.Add(value);
                }

                m.BytesValue = attribute.ByteValue;
            }
            else if (fromName.Contains(fromNameArrayPattern))
            {
                // Index case: the number in brackets is parsed, for example 2 from "cn[2]", and
                // the matching part replaces the whole "cn[2]" token.
                var match = RegexArray.Match(fromName);
                if (match.Success && int.TryParse(match.Groups["word"].Value, out var index))
                {
                    var pattern = "[";
                    // Zero or one value: the single string value is split on whitespace and the
                    // word at the index is taken. cn "A B C" with index 2 gives "C"; too few words
                    // leave the entry unchanged.
                    if (attribute.StringValueArray.Length == 0)
                    {
                        var tmp = Regex.Split(attribute.StringValue, @"\s+",
                            RegexOptions.Compiled);
                        if (tmp.Length > index)
                        {
                            var value = fromName.Replace($"{fromNameArrayPattern}{index}]", tmp[index]);
                            m.FromName = value;
                            m.Value = value;
                            m.Found = !m.FromName.Contains(pattern);
                            m.Values.Add(value);
                        }
                    }
                    else if (attribute.StringValueArray.Length == 1)
                    {
                        var tmp = Regex.Split(attribute.StringValue, @"\s+",
                            RegexOptions.Compiled);
                        if (tmp.Length > index)
                        {
                            var value = fromName.Replace($"{fromNameArrayPattern}{index}]", tmp[index]);
                            m.FromName = value;
                            m.Value = value;
                            m.Found = !m.FromName.Contains(pattern);
                            m.Values.Add(value);
                        }
                    }
                    else
                    {
                        // Several values: the value at the given position is used instead of a
                        // word.
                        for (var i = 0; i < attribute.StringValueArray.Length; i++)
                        {
                            if (i == index)
                            {
                                var f = attribute.StringValueArray[i];
                                var value = fromName.Replace($"{fromNameArrayPattern}{index}]", f);
                                m.FromName = value;
                                m.Value = value;
                                m.Found = !m.FromName.Contains(pattern);
                                m.Values.Add(value);
                            }
                        }
                    }
                }

                m.BytesValue = attribute.ByteValue;
            }
            else if (fromName.Contains("=="))
            {
                // Test case: "attr==x" yields Value "1" and Found when the attribute named attr
                // equals x exactly, otherwise "0" without Found, so a later attribute may still
                // match.
                var fs = fromName.Split("==", StringSplitOptions.RemoveEmptyEntries);
                if (fs.Length > 1)
                {
                    var f = fs[0];
                    var to = fs[1];
                    if (name == f)
                    {
                        // The expected text has been lowered with the rest of the mapping string
                        // and is compared ordinally with the raw value.
                        if (attribute.StringValue != null && attribute.StringValue == to)
                        {
                            m.Value = "1";
                            m.Found = true;
                        }
                        else
                        {
                            m.Value = "0";
                        }

                        m.BytesValue = attribute.ByteValue;
                    }
                }
            }
            else if (fromName.Contains("!="))
            {
                // Negated test: "attr!=x" yields "0" and Found on equality, otherwise "1".
                var fs = fromName.Split("!=", StringSplitOptions.RemoveEmptyEntries);
                if (fs.Length > 1)
                {
                    var f = fs[0];
                    var to = fs[1];
                    if (name == f)
                    {
                        if (attribute.StringValue != null && attribute.StringValue == to)
                        {
                            m.Value = "0";
                            m.Found = true;
                        }
                        else
                        {
                            m.Value = "1";
                        }

                        m.BytesValue = attribute.ByteValue;
                    }
                }
            }
            else if (m.FromName == name)
            {
                // Plain case collects every value in order; Value ends up holding the last one and
                // BytesValue the attribute's bytes.
                foreach (var attributeString in attribute.StringValueArray)
                {
                    m.Value = attributeString;
                    m.Found = true;
                    m.Values.Add(attributeString);
                }

                m.BytesValue = attribute.ByteValue;
            }
        }
    }

    /// <summary>
    /// Copies matched group attributes onto the role: name, description, uid (converted to SID text
    /// for objectsid), member list and the user-member value used as a cache key.
    /// </summary>
    private void MapGroupRequest(
        AdminAddRoleToUser request,
        Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        foreach (var m in mapping.Values)
        {
            if (m != null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}", m.ToString());
                }

                if (FieldName == m.Name)
                {
                    request.Name = m.Value;
                }

                if (FieldDescription == m.Name)
                {
                    request.Description = m.Value;
                }

                if (FieldUid == m.Name)
                {
                    request.Uid = GetUniqueId(m);
                    request.OriginalUid = m.Value;
                }

                if (FieldMember == m.Name && m.Values.FastAny())
                {
                    // Appends to the existing Members list.
                    request.Members.AddRange(m.Values);
                }

                if (FieldInUserMemberField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }

                if (FieldInUserMemberAdField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }

                if (FieldInUserMemberIpaField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }
            }
        }
    }

    /// <summary>
    /// Copies matched user attributes onto the request by comparing each entry's Name with the
    /// field constants. Several entries can share a Name, so an entry visited later can overwrite a
    /// field set earlier.
    /// </summary>
    private void MapRequest(AddAdminUserRequest request, Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        foreach (var m in mapping.Values)
        {
            if (m != null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}", m.ToString());
                }

                if (FieldFirstName == m.Name)
                {
                    request.FirstName = m.Value;
                }

                if (FieldSecondName == m.Name)
                {
                    request.Surname = m.Value;
                }

                if (FieldMiddleName == m.Name)
                {
                    request.MiddleName = m.Value;
                }

                if (FieldPhone == m.Name)
                {
                    request.Phone = m.Value;
                }

                if (FieldDepartment == m.Name)
                {
                    request.Department = m.Value;
                }

                if (FieldNotes == m.Name)
                {
                    request.Notes = m.Value;
                }

                if (FieldPhoneNumber == m.Name)
                {
                    request.AdditionalPhoneNumber = m.Value;
                }

                if (FieldLogin == m.Name)
                {
                    // Logins are stored lowered, so later comparisons do not depend on directory
                    // casing.
                    request.Login = m.Value?.ToLowerInvariantLocal();
                }

                if (FieldPrincipalName == m.Name)
                {
                    request.LoginLdap = m.Value;
                }

                if (FieldEmail == m.Name)
                {
                    request.Email = m.Value;
                    // A mapped e-mail address marks the account as confirmed; an empty one leaves
                    // it unconfirmed.
                    request.IsConfirmed = !string.IsNullOrEmpty(m.Value);
                }

                if (FieldOrg == m.Name)
                {
                    request.Organization = m.Value;
                }

                if (FieldCity == m.Name)
                {
                    request.Address = m.Value;
                }

                if (FieldPosition == m.Name)
                {
                    request.Position = m.Value;
                }

                // Only a value TryParseBlockedValid can read changes IsBlocked; other values leave
                // the request's default.
                if (FieldBlocked == m.Name && !string.IsNullOrEmpty(m.Value) &&
                    TryParseBlockedValid(m.Value.ToLowerInvariantLocal(), out var isBlocked))
                {
                    request.IsBlocked = isBlocked;
                }

                // ExternalId is taken from the first id entry with a value; once set, later id
                // entries are ignored.
                if (string.IsNullOrWhiteSpace(request.ExternalId))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("{FieldUId} == {Name}", FieldUId, m.Name);
                    }

                    if (FieldUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        // A mapped UId goes through GetUniqueId, so a mapped objectsid becomes SID
                        // text rather than raw data.
                        request.ExternalId = GetUniqueId(m);
                    }

                    if (FieldIpaUniqueId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.ExternalId = m.Value;
                    }

                    if (FieldAdUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        // objectSid is binary, so its bytes are converted to the textual SID form.
                        request.ExternalId = GetSecurityIdentifier(m);
                    }

                    if (FieldIpaUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.ExternalId = m.Value;
                    }

                    if (FieldUidNumber == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.ExternalId = m.Value;
                    }
                }

                if (FieldManager == m.Name)
                {
                    request.ManagerLdapLogin = m.Value;
                }

                if (FieldTeamNumber == m.Name)
                {
                    request.TeamNumber = m.Value;
                }

                if (FieldLinkEmail == m.Name)
                {
                    request.LinkEmail = m.Value;
                }
            }
        }
    }

    /// <summary>
    /// Reads a blocked flag from an account-control number, a boolean text or "1". 514 has bit
    /// value 2 set and is blocked; 512 parses as a number without that bit, fails as a boolean and
    /// is not "1", so it returns false and leaves the flag unset. "0" from a "==" test also returns
    /// false.
    /// </summary>
    private static bool TryParseBlockedValid(string input, out bool isBlocked)
    {
        isBlocked = false;
        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        // A number with bit value 2 set counts as blocked; other numbers fall through to the
        // boolean and "1" checks.
        if (int.TryParse(input, out var userAccountControl))
        {
            //2	ACCOUNTDISABLE
            //65536	DONT_EXPIRE_PASSWORD
            if ((userAccountControl & 2) > 0)
            {
                isBlocked = true;
                return true;
            }
        }

        if (bool.TryParse(input, out isBlocked))
        {
            return true;
        }

        // Reached for "1" because 1 has no bit value 2; this is what the "==" mapping branch
        // produces on a match.
        if (input == "1")
        {
            isBlocked = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts the value to SID text only when the entry's source is exactly the lowered
    /// "objectsid"; otherwise returns the string value.
    /// </summary>
    private string GetUniqueId(LdapAttributeModel ldapAttributeModel)
    {
        if (string.Equals("objectsid", ldapAttributeModel.FromName, StringComparison.Ordinal))
        {
            return GetSecurityIdentifier(ldapAttributeModel);
        }

        return ldapAttributeModel.Value;
    }

    /// <summary>
    /// Same rule for a raw attribute, comparing the name case-insensitively.
    /// </summary>
    private string GetUniqueId(LdapAttribute attribute)
    {
        if (string.Equals("objectsid", attribute.Name, StringComparison.OrdinalIgnoreCase))
        {
            return ConvertByteToStringSid(attribute.ByteValue);
        }

        return attribute.StringValue;
    }

    private string GetSecurityIdentifier(LdapAttributeModel attribute)
    {
        return ConvertByteToStringSid(attribute.BytesValue);
    }

    /// <summary>
    /// Formats binary SID data as "S-" text: byte 0 is the revision, bytes 1 to 6 the identifier
    /// authority, byte 7 the number of sub-authorities. Each sub-authority is a little-endian
    /// 32-bit value from byte 8 on. Null input logs an error and returns an empty string, which
    /// callers treat as a missing id.
    /// </summary>
    private string ConvertByteToStringSid(byte[] sidBytes)
    {
        // https://msdn.microsoft.com/en-us/library/gg465313.aspx#Appendix_A_4

        if (sidBytes == null)
        {
            _logger.LogError("ConvertByteToStringSid sidBytes is null");
            return string.Empty;
        }

        var strSid = new StringBuilder();
        strSid.Append("S-");
        strSid.Append(sidBytes[0].ToString());
        // Non-zero bytes 5 or 6 select the hex authority format; otherwise the authority is built
        // as a number from bytes 1 to 4, with byte 1 as the lowest.
        if (sidBytes[6] != 0 || sidBytes[5] != 0)
        {
            var authority = string.Format("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}",
                (short)sidBytes[1], (short)sidBytes[2], (short)sidBytes[3],
                (short)sidBytes[4], (short)sidBytes[5], (short)sidBytes[6]);
            strSid.Append("-");
            strSid.Append(authority);
        }
        else
        {
            long authority = sidBytes[1] + (sidBytes[2] << 8) + (sidBytes[3] << 16) + (sidBytes[4] << 24);
            strSid.Append("-");
            strSid.Append(authority.ToString());
        }

        int subAuthorityCount = Convert.ToInt32(sidBytes[7]);

        int offset = 0;
        for (int i = 0; i < subAuthorityCount; i++)
        {
            // Sub-authority i starts at byte 8 + 4i, so the second one is read from bytes 12 to
            // 15.
            offset = 8 + i * 4;
            uint subAuthority = BitConverter.ToUInt32(sidBytes, offset);

            strSid.Append("-");
            strSid.Append(subAuthority.ToString());
        }

        return strSid.ToString();
    }

    /// <summary>
    /// Binds with the service account and adds an entry at settings.DN with object classes top and
    /// person. Failures are logged with the DN and server and rethrown.
    /// </summary>
    public void AddLdap(LdapSettingsModel settings, string password, int count)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using var connection = GetLdapConnection(settings);
        try
        {
            var attributeSet = new LdapAttributeSet();

            attributeSet.Add(new LdapAttribute("objectClass", "top"));
            attributeSet.Add(new LdapAttribute("objectClass", "person"));

            var entry = new LdapEntry(settings.DN, attributeSet);
            connection.Add(entry);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server, e.Message);

            throw;
        }
    }

    /// <summary>
    /// Finds the users whose manager attribute equals dn within UserFilter and returns their unique
    /// ids. Entries without an id are logged and skipped.
    /// </summary>
    public AddUserManager GetSubordinatesByDn(LdapSettingsModel settings, string dn)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        // The manager DN is escaped before it goes into the filter, so characters such as
        // parentheses in a DN cannot change the filter.
        var fltr = $"(&{settings.UserFilter}(manager={EscapeLdapFilterValue(dn)}))";

        var fields = !string.IsNullOrWhiteSpace(settings.Mapping.UId) ?
            new List<string>
            {
                settings.Mapping.UId.ToLowerInvariantLocal()
            } :
            SidFields.ToList();
        var result = new AddUserManager
        {
            Uids = new List<string>()
        };

        using var connection = GetLdapConnection(settings);
        var constraints = new LdapSearchConstraints();
        constraints.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        var searchResults =
            connection.Search(settings.DN, LdapConnection.SearchScopeSub, fltr, fields.ToArray(),
                false, constraints);
        while (searchResults.HasMore())
        {
            var nextEntry = searchResults.Next();
            var attrSet = nextEntry.GetAttributeSet();
            var attributesEnumerator = attrSet.GetEnumerator();
            var builder = new StringBuilder(1020);
            var uid = string.Empty;
            while (attributesEnumerator.MoveNext())
            {
                var attrib = (LdapAttribute)attributesEnumerator.Current;
                if (attrib != null)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        builder.AppendLine($"User attribute:{attrib.Name}={attrib.StringValue}");
                    }

                    // The id comes from the last attribute returned; only the id attributes were
                    // requested, so this is normally the single id attribute.
                    uid = GetUniqueId(attrib);
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Load subordinate by filter: {Filter}. Uid: {Uid}",
                fltr, uid);
                _logger.LogInformation("{StringBuilder}", builder);
            }

            if (!string.IsNullOrWhiteSpace(uid))
            {
                result.Uids.Add(uid);
            }
            else
            {
                _logger.LogWarning("Not found enique identificator for AD object");
            }
        }

        return result;
    }

    /// <summary>
    /// LDAP generalized-time format used in change-date filters, with a fixed ".0" fraction and a
    /// literal Z. The time is formatted as given, without conversion to UTC.
    /// </summary>
    private static readonly string AdTimeFormat = "yyyyMMddHHmmss.0'Z'";
    private static readonly string ModifyTimestampField = "modifyTimeStamp";
    /// <summary>
    /// Captures the digits inside the first bracket pair of an expression, for example 0 from
    /// "givenname[0]"; MatchAttributes uses it for index expressions.
    /// </summary>
    private static readonly Regex RegexArray = new(@"\[(?<word>\d+)\]");
    private const string FieldUid = "Uid";
    private const string FieldName = "Name";
    private const string FieldDescription = "Description";

    /// <summary>
    /// Keys and names for group membership. The In-prefixed names label values on group entries;
    /// the Group-prefixed keys hold a user's group lists read by MapUserRoles.
    /// </summary>
    private const string FieldInUserMemberField = "InUserMemberField";
    private const string FieldInUserMemberAdField = "InUserMemberAdField";
    private const string FieldInUserMemberIpaField = "InUserMemberIpaField";
    private const string FieldGroupMemberField = "GroupMemberField";
    private const string FieldGroupMemberAdField = "GroupMemberAdField";
    private const string FieldGroupMemberIpaField = "GroupMemberIpaField";
}
