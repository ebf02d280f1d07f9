/*
 * Authenticates users against an LDAP directory with the Novell LDAP client and turns directory
 * entries into user and role requests for the rest of the server. Public operations open a new
 * connection per call through GetConnection, and most of them then bind the service account in
 * GetLdapConnection before running subtree searches under the configured DNs. Each returned
 * attribute is fed into a per-entry dictionary built by one of the two GetAttributes overloads,
 * where MatchAttributes fills the models. MapRequest or MapGroupRequest then copies the found
 * values onto the outgoing request. Roles found through a user's group membership are kept in an
 * injected cache keyed by member value and customer id; GetRole fills it lazily and GetAllRoles
 * fills it in bulk.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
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
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.LDap;

public sealed partial class NovellLdapProviderAuthService : ILdapProviderAuthService
{
    /// <summary>
    /// "*" is the LDAP wildcard for all user attributes. GetUserAttributes appends the key fields
    /// to it so they are named in the request explicitly as well.
    /// </summary>
    private static readonly string[] AllUserAttributes = ["*"];
    // Поиск без атрибутов ("1.1") — только проверка наличия записи.
    private static readonly string[] NoAttributes = ["1.1"];
    private readonly IRegistrationService _registrationService;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;

    /// <summary>
    /// Builds the role cache key as "{id}_{customerId}". For example, ("cn=admins,dc=corp", 5)
    /// gives "cn=admins,dc=corp_5", so the same group seen by two customers is cached twice.
    /// GetRole and SetRolesCache must both build keys through this delegate, or their lookups and
    /// stores will not meet.
    /// </summary>
    private readonly Func<string, int, string> _roleKey = (id, customerId) => $"{id}_{customerId}";
    /// <summary>
    /// GetRole treats a null read from this cache as a miss. SetRolesCache writes through SetValue
    /// with a lifetime argument, while GetRole writes through the indexer.
    /// </summary>
    private readonly ICache<string, AdminAddRoleToUser> _rolesCache;
    
    /// <summary>
    /// Page size for the simple paged group search in GetAllRoles, passed to SearchAllPages.
    /// </summary>
    private const int GroupPageSize = 100;

	private readonly IMessageSettingsService _messageSettingsService;
	private readonly IUserActionService _userActionService;
	/// <summary>
	/// A single lock for the whole instance, so a cache miss for any key blocks every other GetRole
	/// miss until its directory load finishes.
	/// </summary>
	private object _sync = new object();
    /// <summary>
    /// Must stay lowercase, because it is compared ordinally with FromName and configured UId
    /// values that have already been lowercased.
    /// </summary>
    private const string ObjectGuidField = "objectguid";
	/// <summary>
	/// Caps how many entries ReadMappingSample reads, and also sets the page size of the paged
	/// control it sends.
	/// </summary>
	private const int MappingCheckSampleSize = 100;
	/// <summary>
	/// Caps the attribute names listed in the GetMappingSampleError message; anything beyond this
	/// count is replaced with ", ...".
	/// </summary>
	private const int MaxReportedAttributes = 40;

	// Ключи словаря маппинга полей пользователя (FieldFirstName, FieldUId, ...) и группы (FieldMember, FieldInUserMemberField, ...).
	private const string FieldUId = "UId";
	private const string FieldAdUId = "AdUId";
	private const string FieldIpaUId = "IpaUId";
	private const string FieldIpaUniqueId = "ipaUniqueID";
	private const string FieldUidNumber = "uidNumber";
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
	/// The InUserMember keys belong to the group dictionary. The value they capture becomes the
	/// role's UserMemberField, which SetRolesCache then uses as the cache id.
	/// </summary>
	private const string FieldInUserMemberField = "InUserMemberField";
	private const string FieldInUserMemberAdField = "InUserMemberAdField";
	private const string FieldInUserMemberIpaField = "InUserMemberIpaField";
	/// <summary>
	/// The GroupMember keys belong to the user dictionary and collect the values that name a user's
	/// groups. MapUserRoles reads them by key and resolves each value through GetRole.
	/// </summary>
	private const string FieldGroupMemberField = "GroupMemberField";
	private const string FieldGroupMemberAdField = "GroupMemberAdField";
	private const string FieldGroupMemberIpaField = "GroupMemberIpaField";
	/// <summary>
	/// Fallback key attributes in priority order, used by GetEntryUniqueId and in error texts. The
	/// expression body returns a new array on every access. The mixed case is harmless because the
	/// lookups that use these names ignore case.
	/// </summary>
	private static string[] SidFields => ["objectsid", "ipantsecurityidentifier", "ipauniqueid", "uidNumber", "uid"];
	/// <summary>
	/// Generalized-time layout: fourteen digits (year through seconds), then a literal ".0Z".
	/// FormatLdapTime uses it to build the modify-time bounds in the date filters.
	/// </summary>
	private static readonly string AdTimeFormat = "yyyyMMddHHmmss.0'Z'";
	private static readonly string ModifyTimestampField = "modifyTimeStamp";
	/// <summary>
	/// Captures the digits of an index suffix. For example, "cn[2]" yields the group word "2",
	/// which MatchAttributes parses as the value position.
	/// </summary>
	private static readonly Regex RegexArray = new("\\[(?<word>\\d+)\\]");

	public NovellLdapProviderAuthService(
        IRegistrationService registrationService,
        IUserRepository userRepository,
        ILoggerFactory loggerFactory,
        ICache<string, AdminAddRoleToUser> rolesCache,
		IMessageSettingsService messageSettingsService,
		IUserActionService userActionService)
    {
        // Only loggerFactory is checked here; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _registrationService = registrationService;
        _userRepository = userRepository;
        _logger = loggerFactory.CreateLogger<NovellLdapProviderAuthService>();
        _rolesCache = rolesCache;
		_messageSettingsService = messageSettingsService;
		_userActionService = userActionService;
    }

    /// <summary>
    /// Double-checked caching. The first read takes no lock. On a miss, the key is read again under
    /// _sync, so among threads that missed together only the first one loads and the others find
    /// its stored role.
    /// </summary>
    private AdminAddRoleToUser GetRole(LdapSettingsModel settings, string uid, int customerId)
    {
        string key = _roleKey(uid, customerId);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try get role from cache {Key}", key);
        }

        AdminAddRoleToUser role = _rolesCache[key];

        if (role == null)
        {
            lock (_sync)
            {
                role = _rolesCache[key];

                if (role == null)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Not found role in cache {Key}. Try load. ", key);
                    }

                    // The directory search runs while the lock is held, so a slow server delays
                    // every concurrent cache miss. A null role (no group found) is stored as well.
                    role = GetRoleInternal(settings, uid);
                    
                    _rolesCache[key] = role;
                }
            }
        }

        return role; 
    }
    
    /// <summary>
    /// Resolves one member value from a user entry to the group it names, and returns null when the
    /// search yields nothing. Only the first returned entry is mapped, through the group attribute
    /// dictionary and MapGroupRequest.
    /// </summary>
    private AdminAddRoleToUser GetRoleInternal(LdapSettingsModel settings, string uid)
    {
        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        string filter;
        string dn;

        // When groups are linked by DN, the member value is itself the group DN. It then becomes
        // the search base with an empty filter, so the search returns the group entry itself.
        if (string.IsNullOrWhiteSpace(settings.GroupMapping.UserMemberField) ||
            settings.GroupMapping.UserMemberField.ToLowerInvariantLocal() == "distinguishedname".ToLowerInvariantLocal() ||
            settings.GroupMapping.UserMemberField.ToLowerInvariantLocal() == "dn".ToLowerInvariantLocal())
        {
            filter = string.Empty;
            dn = uid;
        }
        else
        {
            // Otherwise the group is searched under GroupDn by the configured field. For example,
            // UserMemberField "cn" and uid "admins" give "(cn=admins)".
            filter = $"({settings.GroupMapping.UserMemberField}={LdapValueHelper.EscapeFilterValue(uid)})";
            dn = settings.GroupDn;
        }
        
        AdminAddRoleToUser roleResult = null;
        using (LdapConnection connection = GetLdapConnection(settings))
        {
            var searchConstrainsGroup = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };
            
            // Requests only the mapped group attributes and leaves out the member attribute, so
            // the member list is not downloaded for each role. Except compares against the
            // lowercased Member name, which matches because FromName values are lowercased too.
            var attributes = GetAttributes(settings.GroupMapping)
                ?.Select(x => x.Value.FromName)
                .Except(new[] { settings.GroupMapping.Member?.ToLowerInvariantLocal() })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToArray();

            // Scope 2 is the LDAP subtree scope, so entries at any depth below the base are
            // searched.
            var results = connection.Search(
                dn,
                2,
                filter,
                attributes,
                false,
                searchConstrainsGroup);

            if (results.HasMore())
            {
                var ret = results.Next();

                var dict = GetAttributes(settings.GroupMapping);
                LdapAttributeSet attributeSet = ret.GetAttributeSet();
                IEnumerator enumerator = attributeSet.GetEnumerator();
                // The cast yields null when the enumerator is not disposable, and a using block
                // skips disposal of a null resource.
                using ((enumerator as IDisposable)!)
                {
                    var stringBuilder = new StringBuilder(1024);
                    while (enumerator != null && enumerator.MoveNext())
                    {
                        if (enumerator.Current is not LdapAttribute attribute)
                        {
                            continue;
                        }

                        // Values go through LdapValueHelper.ToLogValue before reaching the log
                        // line.
                        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"{attribute.Name}={LdapValueHelper.ToLogValue(attribute.Name, attribute.StringValue)}");

                        MapAttributes(attribute, dict);
                    }

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Group Attributes:{StringBuilder}", stringBuilder);
                    }

                    // A role is created only when an entry was returned; otherwise roleResult
                    // stays null and GetRole caches that null.
                    roleResult = new AdminAddRoleToUser();
                    MapGroupRequest(roleResult, dict);

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Get role with data: name:{Name}, ExternalId:{Uid};GroupFilter:{SettingsGroupFilter}",
                            roleResult.Name,
                            roleResult.Uid,
                            settings.GroupFilter
                        );
                    }
                }
            }
        }

        return roleResult;
    }

    /// <summary>
    /// Verifies a password by binding as the user, then returns the matching local user. A user
    /// passed in is returned directly after a successful bind. Otherwise the directory entry is
    /// read, its ExternalId is looked up locally, and the user is registered if no match exists.
    /// </summary>
    public ChatUserShort Login(string login, string password, LdapSettingsModel settings, Customer customer, User user)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(password);
        ArgumentValidation.ThrowIfNull(login, FieldLogin);

        string server = string.Empty;
        
        // For a known user, the stored contact login becomes the bind name instead of the typed
        // login.
        string dnLogin = GetDnLogin(login, settings, user);

        // Writes the default back into the caller's settings object, so later calls with the same
        // instance see it. For example, a Login mapping of "samaccountname" and login "user1" give
        // the filter "(samaccountname=user1)".
        if (string.IsNullOrWhiteSpace(settings.AccountFilter))
        {
            settings.AccountFilter = settings.Mapping.Login ?? "uid";
        }

        string filter = $"({settings.AccountFilter}={LdapValueHelper.EscapeFilterValue(login)})";

        if (_logger.IsEnabled(LogLevel.Information))
        {
            // Only the password's length is logged, never its value.
            _logger.LogInformation(
                "Start LDap login customerId:{CustomerId};FromLogin:{Login};filter:{Filter};passwordLen:{PasswordLength};dnLogin:{DnLogin}",
                customer.Id,
                login,
                filter,
                password.Length,
                dnLogin);
        }

        AddAdminUserRequest result = null; 
        
        string userInfo = user != null ? $"User:{user.Id}" : "New User";
        // This is an unbound connection from GetConnection rather than GetLdapConnection, so the
        // only bind on it is the user's own.
        using (LdapConnection connection = GetConnection(settings))
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Login:{DnLogin};{UserInfo};{ServerInfo}", dnLogin, userInfo, server);
            }

            try
            {
                connection.Bind(dnLogin, password);
            }
            catch (LdapException ex) when (ex.ResultCode == 49)
            {
                // An audit record is written only when the local user is known; unknown logins
                // just get the exception.
                if (user != null)
                {
                    _userActionService.Save(new List<UserActionData>
                    {
                        new()
                        {
                            Date = DateTime.UtcNow,
                            Description = "Ошибка авторизации Ldap",
                            EntityType = EntityTypes.User,
                            EntityId = user.Id,
                            Type = UserActionType.AuthLdapError,
                            UserId = user.Id,
                            Obj = new UserActionJsonBase
                            {
                                Context = user.ApiContext
                            }
                        }
                    });
                }

                _logger.LogError(ex, "LDAP login error, {EMessage}", ex.Message);
                throw new AuthenticationException("LDAP error code 49 – invalid credential");
            }

            // Reuses the connection's current constraints object, changes its referral setting,
            // and assigns it back before the search.
            LdapSearchConstraints searchConstrains = connection.SearchConstraints;
            if (!connection.Bound)
            {
                throw new ApiException(ApiStatusCode.LDAPNotAuthenthicated, "LDAP " + login + " has not been Authenticated");
            }

            string isSuccess = connection.Bound ? "Success" : "Fail";
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Bound:{IsSuccess};Login:{DnLogin};{UserInfo};{ServerInfo}",
                    isSuccess,
                    dnLogin,
                    userInfo,
                    server);
            }

            // A known user returns here after the bind, so no directory attributes are read and
            // the local profile is not updated.
            if (user != null)
            {
                return user.MapShort([]);
            }

            searchConstrains.ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);

            connection.Constraints = searchConstrains;

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start: Try found ldap user:{DnLogin}", dnLogin);
            }

            // The search runs in the user's bound context, requesting the login-time fields plus
            // every key field, with case-insensitive de-duplication.
            var results = connection.Search(
                settings.DN,
                2,
                filter,
                AdFields(settings.Mapping).Concat(GetUIdsFields(settings)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                false);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("End: Try found ldap user:{DnLogin}", dnLogin);
            }

            // Each entry gets a new request that replaces the previous one, so when several
            // entries match the filter, the last one is used.
            while (results.HasMore())
            {
                LdapEntry info = results.Next();
                // A fresh dictionary is needed per entry, because MatchAttributes changes the
                // models' Found, Value and even FromName as it matches.
                var dictToAdd = GetAttributes(settings.Mapping);

                result = new AddAdminUserRequest
                {
                    UserType = UserType.LDAP,
                    UserStatus = UserStatus.Active,
                    CustomerId = customer.Id
                };

                ApplyPhoneMappingOptions(result, settings.Mapping);
                
                IEnumerator enumerator = info.GetAttributeSet().GetEnumerator();
                using ((enumerator as IDisposable)!)
                {
                    while (enumerator != null && enumerator.MoveNext())
                    {
                        if (enumerator.Current is not LdapAttribute attribute)
                        {
                            continue;
                        }

                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("user attributes:{DnLogin};Name={AttributeName};Value={AttributeStringValue}",
                                dnLogin,
                                attribute.Name,
                                LdapValueHelper.ToLogValue(attribute.Name, attribute.StringValue));
                        }

                        MapAttributes(attribute, dictToAdd);
                    }
                }

                MapRequest(result, dictToAdd);
            }
        }

        // A successful bind with no matching entry under DN is still treated as an authentication
        // failure.
        if (result == null)
        {
            throw new AuthenticationException("User not found");
        }

        // The local match uses only the mapped ExternalId. When it is missing, AddUserByAdmin
        // creates the user from the mapped request and its result is returned.
        user = _userRepository.GetExternalId(result.ExternalId);
        if (user == null)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Try add new ldap user:{DnLogin}",
                    dnLogin);
            }

            return _registrationService.AddUserByAdmin(result);
        }

        return user.MapShort([]);
    }

    /// <summary>
    /// Returns the typed login unless the local user has a non-blank contact login, which then
    /// wins.
    /// </summary>
    private static string GetDnLogin(string login, LdapSettingsModel settings, User user)
    {
        string dnLogin = login;

        if (!string.IsNullOrWhiteSpace(user?.Contact?.Login))
        {
            dnLogin = user.Contact?.Login;
        }

        return dnLogin;
    }

    /// <summary>
    /// Checks that the mapping can turn real entries into users. It reads a sample of up to
    /// MappingCheckSampleSize entries and requires at least one entry with both login and external
    /// id. That entry's id must then find it again through BuildUidFilter. Each failure becomes an
    /// ApiException carrying a text that explains it.
    /// </summary>
    public bool CheckMapping(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            // Also writes the default filter into the caller's settings, as GetAllUsers and
            // GetAllUIds do.
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            List<LdapMappingSampleEntry> sample = ReadMappingSample(settings, connection);
            if (sample.Count == 0)
            {
                throw new ApiException(ApiStatusCode.NoContent, "Users not found for this ldap configuration " + settings.Server);
            }

            string error = GetMappingSampleError(settings, sample);
            if (error != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 55009, error);
            }

            // Логин и внешний идентификатор ищутся не в первой записи, а среди всех: записи-группы и сервисные
            // записи без нужных атрибутов иначе не дадут найти поля, хотя сопоставление настроено верно.
            LdapMappingSampleEntry validSample = sample.First(x => IsMappedUser(x.Contact));
            List<LdapMappingSampleEntry> skippedSamples = sample.Where(x => !IsMappedUser(x.Contact)).ToList();
            if (skippedSamples.Count > 0 && _logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning(
                    "Mapping check: {Skipped} of {Total} sample entries have no login or external id and will be skipped by sync, for example {Dn}",
                    skippedSamples.Count,
                    sample.Count,
                    skippedSamples[0].Dn);
            }

            // Ключ поиска проверяется отдельным запросом: по нему пользователь находится при синхронизации.
            if (UserExistsByUid(connection, settings, validSample.Contact.ExternalId) == false)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 55009,
                    $"User is not found by external id {GetExternalIdFieldsText(settings)} for this ldap configuration {settings.Server}; " +
                    $"for example {validSample.Dn}");
            }

            return true;
        }
    }

    /// <summary>
    /// An entry counts as usable only with both a non-empty login and a non-empty external id; the
    /// sync skips the other entries.
    /// </summary>
    private static bool IsMappedUser(AddAdminUserRequest contact)
    {
        return !string.IsNullOrEmpty(contact.Login) && !string.IsNullOrEmpty(contact.ExternalId);
    }

    // Сообщение об ошибке проверки разбора записей по образцу. null — ошибки нет.
    internal static string GetMappingSampleError(LdapSettingsModel settings, IReadOnlyList<LdapMappingSampleEntry> sample)
    {
        if (sample.Any(x => IsMappedUser(x.Contact)))
        {
            return null;
        }

        var missingFields = new List<string>();
        if (sample.All(x => string.IsNullOrEmpty(x.Contact.Login)))
        {
            missingFields.Add("Field login is not found " + settings.Mapping.Login);
        }
        if (sample.All(x => string.IsNullOrEmpty(x.Contact.ExternalId)))
        {
            missingFields.Add("Field external id is not found " + GetExternalIdFieldsText(settings));
        }
        if (missingFields.Count == 0)
        {
            // Логин и внешний id есть в образце, но ни в одной записи обоих сразу.
            missingFields.Add("No entry has both login and external id");
        }

        IReadOnlyList<string> attributes = sample[0].AttributeNames;
        // With 50 attribute names, the first 40 are joined and ", ..." is appended; an entry with
        // no attributes reports "(none)".
        string attributesText = attributes.Count == 0
            ? "(none)"
            : string.Join(", ", attributes.Take(MaxReportedAttributes)) + (attributes.Count > MaxReportedAttributes ? ", ..." : string.Empty);

        return $"Ldap fields not found for this ldap configuration {settings.Server}; {string.Join(";", missingFields)}; " +
               $"checked {sample.Count} entries, for example {sample[0].Dn}; attributes returned by the server for it: {attributesText}";
    }

    /// <summary>
    /// Sorted case-insensitively so the names in error messages appear in a stable order.
    /// </summary>
    private static List<string> GetAttributeNames(LdapEntry entry)
    {
        var names = new List<string>();
        foreach (LdapAttribute attribute in entry.GetAttributeSet())
        {
            names.Add(attribute.Name);
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }
    
    /// <summary>
    /// Reads up to MappingCheckSampleSize entries with a single paged-results control, and never
    /// follows the cookie to a second page. A referral raised by one entry is logged and skipped
    /// without counting toward the sample. A failure of the search itself is logged and rethrown.
    /// </summary>
    private List<LdapMappingSampleEntry> ReadMappingSample(LdapSettingsModel settings, LdapConnection connection)
    {
        var result = new List<LdapMappingSampleEntry>();

        var constraints = new LdapSearchConstraints
        {
            ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
        };

        constraints.SetControls(GetListControl(MappingCheckSampleSize));

        try
        {
            ILdapSearchResults results = GetLdapSearchResults(settings, connection, constraints, GetUserAttributes(settings));
            while (result.Count < MappingCheckSampleSize && results.HasMore())
            {
                try
                {
                    LdapEntry entry = results.Next();
                    result.Add(new LdapMappingSampleEntry(entry.Dn, MapUserEntry(settings, entry), GetAttributeNames(entry)));
                }
                catch (LdapReferralException e)
                {
                    _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
                }
            }
        }
        catch (LdapException e)
        {
            _logger.LogError(e, "DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server, e.Message);

            throw;
        }

        return result;
    }
    
    /// <summary>
    /// Maps one entry into a request with only UserStatus preset; UserType and CustomerId are left
    /// for the caller. The attribute values are logged together in one message, through ToLogValue.
    /// </summary>
    private AddAdminUserRequest MapUserEntry(LdapSettingsModel settings, LdapEntry entry)
    {
        var request = new AddAdminUserRequest
        {
            UserStatus = UserStatus.Active
        };

        ApplyPhoneMappingOptions(request, settings.Mapping);

        Dictionary<string, LdapAttributeModel> dictToAdd = GetAttributes(settings.Mapping);

        IEnumerator enumerator = entry.GetAttributeSet().GetEnumerator();
        var stringBuilder = new StringBuilder(1020);
        while (enumerator.MoveNext())
        {
            if (enumerator.Current is not LdapAttribute attribute)
            {
                continue;
            }

            string attributeValue = LdapValueHelper.ToLogValue(attribute.Name, attribute.StringValue);
            
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"User attribute:{attribute.Name}={attributeValue}");
            
            MapAttributes(attribute, dictToAdd);
        }
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("{StringBuilder}", stringBuilder);
        }

        MapRequest(request, dictToAdd);

        return request;
    }

    /// <summary>
    /// Fetches one user by external id, together with roles, image and the DNs of direct reports.
    /// The caller's settings.UserFilter is overwritten with the id filter before the search. When
    /// nothing is found, the result is still returned with an empty request, so callers must check
    /// User.ExternalId rather than null.
    /// </summary>
    public AddLdapUser GetUser(LdapSettingsModel settings, int customerId, string uId)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        settings.UserFilter = BuildUidFilter(settings, uId);
        
        var request = new AddAdminUserRequest
        {
            UserStatus = UserStatus.Active,
            UserType = UserType.LDAP,
            CustomerId = customerId
        };

        ApplyPhoneMappingOptions(request, settings.Mapping);

        var addedResult = new AddLdapUser
        {
            Roles = [],
            User = request
        };
        
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Try get user by uId: {UId} Filter: {SettingsUserFilter}", uId, settings.UserFilter);
        }

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            var constraints = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };

            // GetLdapSearchResults searches with settings.UserFilter, which is why the id filter
            // is written there first.
            ILdapSearchResults results = GetLdapSearchResults(settings, connection, constraints, GetUserAttributes(settings));

            // Only the first matching entry is mapped; any others are ignored.
            if (results.HasMore())
            {
                LdapEntry info = results.Next();
                addedResult.Dn = info.Dn;

                var dict = GetAttributes(settings.Mapping);
                IEnumerator enumerator = info.GetAttributeSet().GetEnumerator();
                var stringBuilder = new StringBuilder(1020);
                while (enumerator != null && enumerator.MoveNext())
                {
                    if (enumerator.Current is not LdapAttribute attribute)
                    {
                        continue;
                    }

                    stringBuilder.AppendLine(CultureInfo.InvariantCulture,
                        $"User attribute:{attribute.Name}={LdapValueHelper.ToLogValue(attribute.Name, attribute.StringValue)}");

                    MapAttributes(attribute, dict);
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Mapped attribute:{string.Join(Environment.NewLine, dict.Select(x => $"{x.Value}"))}");
                    _logger.LogInformation("{ToString}", stringBuilder.ToString());
                }

                MapRequest(request, dict);

                // Roles are resolved after MapRequest using the same dictionary, so group values
                // collected from the entry feed GetRole.
                MapUserRoles(settings, addedResult, dict, customerId);
                MapImage(addedResult, dict);

                // Set after MapRequest, so the entry's DN replaces any principal-name value that
                // the mapping put into LoginLdap.
                request.LoginLdap = info.Dn;

                // A blank first name or surname falls back to the login, so both names are always
                // filled when a login was mapped.
                if (string.IsNullOrWhiteSpace(request.FirstName))
                {
                    request.FirstName = request.Login;
                }

                if (string.IsNullOrWhiteSpace(request.Surname))
                {
                    request.Surname = request.Login;
                }
                
                if (dict.TryGetValue(FieldDirectReports, out LdapAttributeModel modelDirectReports))
                {
                    addedResult.SubordinatesDn = modelDirectReports.Values;
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get contact Identificator {UId} with data: contact.Email:{ContactEmail}, ExternalId:{ContactExternalId};Server:{SettingsServer};IsBlocked:{ContactIsBlocked}",
                        uId,
                        request.Email,
                        request.ExternalId,
                        settings.Server,
                        request.IsBlocked);
                }
            }
        }

        if (string.IsNullOrWhiteSpace(addedResult.User?.ExternalId) && _logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Ldap don't return user by Uid: {UId} Filter: {SettingsUserFilter}", uId, settings.UserFilter);
        }
        
        return addedResult;
    }

    /// <summary>
    /// Chooses which collected group values to resolve. The checks run explicit field, then the
    /// default memberOf key, then the default member key, and each later non-empty list replaces
    /// the earlier one. Every value is looked up through GetRole, and null roles are dropped.
    /// Nothing happens when groups are disabled.
    /// </summary>
    private void MapUserRoles(LdapSettingsModel settings, AddLdapUser result, Dictionary<string, LdapAttributeModel> dict, int customerId)
    {
        if (settings.GroupEnabled)
        {
            List<string> values = null;
            if (dict.TryGetValue(FieldGroupMemberField, out LdapAttributeModel modelMember) && modelMember.Values.FastAny())
            {
                values = dict[FieldGroupMemberField].Values;
            }

            if (dict.TryGetValue(FieldGroupMemberAdField, out LdapAttributeModel modelGroupMemberAdField) && modelGroupMemberAdField.Values.FastAny())
            {
                values = dict[FieldGroupMemberAdField].Values;
            }

            if (dict.TryGetValue(FieldGroupMemberIpaField, out LdapAttributeModel modelGroupMemberIpaField) && modelGroupMemberIpaField.Values.FastAny())
            {
                values = dict[FieldGroupMemberIpaField].Values;
            }

            // FastAny is called on a possibly null list here, the same way the code calls it on
            // dictionaries and lists elsewhere.
            if (values.FastAny())
            {
                foreach (string attribute in values)
                {
                    AdminAddRoleToUser role = GetRole(settings, attribute, customerId);
                    
                    if (role != null)
                    {
                        result.Roles.Add(role);
                    }
                }
            }
        }
    }

    /// <summary>
    /// An explicit Image mapping with a value wins and returns at once. Otherwise jpegPhoto is
    /// applied first and thumbnailPhoto second, so when both are present the thumbnail is kept.
    /// </summary>
    private static void MapImage(AddLdapUser result, Dictionary<string, LdapAttributeModel> dict)
    {
        if (dict.TryGetValue(FieldImage, out LdapAttributeModel imageAttribute) && !string.IsNullOrWhiteSpace(imageAttribute.Value))
        {
            result.Image = GetImageBytes(imageAttribute);
            return;
        }

        if (dict.TryGetValue(FieldJpegPhoto, out LdapAttributeModel jpegPhotoAttribute))
        {
            if (!string.IsNullOrWhiteSpace(jpegPhotoAttribute.Value))
            {
                result.Image = GetImageBytes(jpegPhotoAttribute);
            }
        }

        if (dict.TryGetValue(FieldThumbnailPhoto, out LdapAttributeModel thumbnailPhotoAttribute))
        {
            if (!string.IsNullOrWhiteSpace(thumbnailPhotoAttribute.Value))
            {
                result.Image = GetImageBytes(thumbnailPhotoAttribute);
            }
        }
    }

    /// <summary>
    /// The buffer is as long as the string, which always holds its base64 decoding, since four
    /// characters decode to at most three bytes. Text that is not valid base64 falls back to the
    /// attribute's raw bytes.
    /// </summary>
    private static byte[] GetImageBytes(LdapAttributeModel attr)
    {
        Span<byte> buffer = new(new byte[attr.Value.Length]);

        if (Convert.TryFromBase64String(attr.Value, buffer, out int written))
        {
            return buffer[..written].ToArray();
        }

        return attr.BytesValue;
    }

    /// <summary>
    /// Streams every user through action in lists of batchSize, and the remainder is flushed once
    /// at the end. Entries without an ExternalId are dropped with a warning inside
    /// ParseSearchResult. The loop repeats only while the response carries a virtual-list content
    /// count; without one, GetTotalCount yields null and the loop stops after the first search.
    /// </summary>
    public void GetAllUsers(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        var requests = new List<AddAdminUserRequest>();

        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            int cntRead = 0;

            int? cntTotal = null;
            int currentPage = 0;

            int pageSize = 100;

            do
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get all users pageSize {PageSize} currentPage {CurPage}; UserFilter:{SettingsUserFilter}",
                        pageSize,
                        currentPage,
                        settings.UserFilter);
                }

                // requests is passed by ref because ParseSearchResult swaps in a new list after
                // each flushed batch; the final flush below must see that new list.
                ILdapSearchResults searchResults =SearchLdapSearchResults(settings, action, batchSize, currentPage, pageSize, connection, cntTotal, null, ref cntRead, ref requests);

                currentPage++;
                cntTotal = GetTotalCount(searchResults as LdapSearchResults);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Found users {UsersCount} pageSize {PageSize} currentPage {CurPage}; UserFilter:{SettingsUserFilter};cntTotal:{CntTotal}",
                        requests.Count,
                        pageSize,
                        currentPage,
                        settings.UserFilter,
                        cntTotal);
                }

                if (cntTotal == null)
                {
                    break;
                }
            } while (cntRead < (cntTotal??0) && cntRead< cntTotal);

            if (requests.FastAny())
            {
                action(requests);
            }
        }
    }

    /// <summary>
    /// Streams the external ids of all users, optionally only those changed since changeDate. With
    /// referral following, every page is read through simple paging and the ids are then split into
    /// batches. Otherwise sorted virtual-list pages are read, and the code falls back to simple
    /// paging if the server rejects that control.
    /// </summary>
    public void GetAllUIds(LdapSettingsModel settings, Action<List<string>> action, int batchSize, DateTime? changeDate)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        var uids = new List<string>();

        if (string.IsNullOrWhiteSpace(settings.UserFilter))
        {
            settings.UserFilter = "(&(uid=*)(objectclass=*))";
        }

        // Adds the change-date condition unless the filter mentions memberof; see
        // GetUserDateFilter.
        string filter = GetUserDateFilter(settings.UserFilter, changeDate, settings.Mapping);

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            if (settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService))
            {
                const int pageSize = 100;
                try
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Get all users pageSize {PageSize}  Filter:{Filter}",
                            pageSize,
                            filter);
                    }

                    // These constraints enable referral following explicitly, whatever the
                    // settings hold, since this branch runs only when it is enabled.
                    var referralContraints = new LdapSearchConstraints
                    {
                        ReferralFollowing = true
                    };

                    List<string> allUids = GetAllUserIdsBySimplePaging(connection, settings, filter, referralContraints, pageSize);
                    
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Returned all users pageSize {PageSize}  Filter:{Filter}; Count:{UidsCount};pageSize:{I}",
                            pageSize,
                            filter,
                            allUids.Count,
                            pageSize);
                    }
                    
                    InvokeInBatches(allUids, action, batchSize);
                    return;
                }
                catch (LdapException e)
                {
                    _logger.LogError(e, "Error DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server, e.Message);

                    throw;
                }
            }

            const int pageSize1 = 100;
            
            int cntRead = 0;

            int? cntTotal = null;
            int currentPage = 0;

            do
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get all users pageSize {PageSize} currentPage {CurPage} Filter:{Filter}",
                        pageSize1,
                        currentPage,
                        filter);
                }

                var constraints = new LdapSearchConstraints();
                // The virtual-list control is sent together with a sort control on the surname
                // attribute (default "sn"). GetListControl turns the page number into a 1-based
                // window. For example, page 2 with size 100 asks for entries 201 to 300.
                constraints.SetControls(new LdapSortControl(new LdapSortKey(settings.Mapping?.SecondName ?? "sn"), true),
                    GetListControl(currentPage, pageSize1));

                ILdapSearchResults searchResults = null;
                try
                {
                    searchResults = ProcessGetUIds(settings, filter, action, batchSize, connection, ref cntRead, cntTotal, constraints, ref uids);
                }
                catch (LdapException e)
                {
                    // The read count is reset because the fallback below restarts the enumeration
                    // from the beginning.
                    cntRead = 0;
                    _logger.LogError(e, "Error DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server,  e.Message);

                    // The fallback is chosen by searching the exception message text, not by
                    // result code.
                    if (e.Message.Contains("Unavailable Critical Extension"))
                    {
                        var referralContraints = new LdapSearchConstraints
                        {
                            ReferralFollowing = false
                        };

                        InvokeInBatches(GetAllUserIdsBySimplePaging(connection, settings, filter, referralContraints, pageSize1), action, batchSize);
                        // The fallback has already delivered all ids, so clearing the pending list
                        // keeps the flush after the loop from sending them again.
                        uids.Clear();
                        break;
                    }
                    
                    throw;
                }

                currentPage++;

                if (searchResults != null)
                {
                    // Total count is taken from the virtual-list response of each page; without
                    // it, the loop ends after this page.
                    cntTotal = GetTotalCount(searchResults as LdapSearchResults);
                }

                if (cntTotal == null)
                {
                    break;
                }
            } while (cntRead < (cntTotal??0) && cntRead< cntTotal);

            if (uids.FastAny())
            {
                action(uids);
            }
        }
    }

    /// <summary>
    /// Reads every page through SearchAllPages, requesting only the key fields, and drops entries
    /// whose id came back blank.
    /// </summary>
    private List<string> GetAllUserIdsBySimplePaging(LdapConnection connection, LdapSettingsModel settings, string filter, LdapSearchConstraints constraints, int pageSize)
    {
        List<string> fields = GetUIdsFields(settings);

        return SearchAllPages(
                connection, settings.DN, filter, [.. fields], constraints, pageSize,
                entry => GetUidOfEntry(entry, fields))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }
    
    /// <summary>
    /// Never throws: a conversion failure is logged and yields an empty id, which the caller
    /// filters out.
    /// </summary>
    private string GetUidOfEntry(LdapEntry entry, IReadOnlyList<string> fields)
    {
        string uid = string.Empty;
        try
        {
            uid = GetEntryUniqueId(entry.GetAttributeSet(), fields);

            if (string.IsNullOrWhiteSpace(uid))
            {
                _logger.LogWarning("Not found enique identificator for AD object");
            }

            return uid;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Order  GetAllUserIdsBySiplePaging item error, {ExMessage}", e.Message);
        }

        return uid;
    }
    
    /// <summary>
    /// Reads one page of ids into result, flushing through action whenever batchSize ids have
    /// gathered. cntRead counts every entry taken from the results, including ones that raise
    /// referral exceptions, and reading stops once it reaches a known cntTotal. result is passed by
    /// ref, so the caller sees the fresh list after a flush.
    /// </summary>
    private ILdapSearchResults ProcessGetUIds(LdapSettingsModel settings, string filter, Action<List<string>> action, int batchSize, LdapConnection connection, ref int cntRead, int? cntTotal, LdapSearchConstraints constraints, ref List<string> result)
    {
        List<string> uidLists = GetUIdsFields(settings);

        ILdapSearchResults searchResults = connection.Search(
            settings.DN,
            2,
            filter,
            uidLists.ToArray(),
            false,
            constraints);

        while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
        {
            cntRead++;
            
            try
            {
                LdapEntry info = searchResults.Next();

                var stringBuilder = new StringBuilder(1020);

                string foundValue =
                    GetEntryUniqueId(info.GetAttributeSet(), uidLists, stringBuilder);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("ProcessGetUIds: {StringBuilder}", stringBuilder);
                }

                if (!string.IsNullOrWhiteSpace(foundValue))
                {
                    result.Add(foundValue);
                }
                else
                {
                    _logger.LogWarning("Not found enique identificator for AD object");
                }

                if (result.Count == batchSize)
                {
                    action(result);
                    // The handed-off list is not cleared but replaced, so the callback may keep
                    // the list it received.
                    result = new List<string>(batchSize);
                }
            }
            catch (LdapReferralException e)
            {
                _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
            }
        }

        return searchResults;
    }

    /// <summary>
    /// A configured UId becomes the only key field, lowercased; otherwise all SidFields are used.
    /// </summary>
    private static List<string> GetUIdsFields(LdapSettingsModel settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.Mapping.UId))
        {
            return [settings.Mapping.UId.ToLowerInvariantLocal()];
        }

        // Все поля ключа, а не только objectSid: у FreeIPA objectSid нет.
        return SidFields.ToList();
    }

    // Атрибуты записи пользователя, которые нужны для всех стратегий поиска (и objectSid, и uid, и uidNumber).
    internal static string[] GetUserAttributes(LdapSettingsModel settings)
    {
        // For example, a UId of "objectGUID" gives ["*", "objectguid"]. Distinct ignores case, so
        // a key already present is not requested twice.
        return AllUserAttributes.Concat(GetUIdsFields(settings)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // Фильтр поиска пользователя по внешнему идентификатору. Без заданного поля UId пробуем все поля ключа
    // (objectSid / ipaNTSecurityIdentifier / ipaUniqueID / uidNumber / uid).
    internal static string BuildUidFilter(LdapSettingsModel settings, string uId)
    {
        string escaped = LdapValueHelper.EscapeFilterValue(uId);
        if (string.IsNullOrWhiteSpace(settings.Mapping.UId))
        {
            // For example, uId "1001" gives
            // "(|(objectSid=1001)(ipaNTSecurityIdentifier=1001)(ipaUniqueID=1001)(uidNumber=1001)(uid=1001))",
            // so whichever key holds the id matches.
            return $"(|(objectSid={escaped})(ipaNTSecurityIdentifier={escaped})(ipaUniqueID={escaped})(uidNumber={escaped})(uid={escaped}))";
        }

        string attribute = settings.Mapping.UId.ToLowerInvariantLocal();
        // objectGUID в фильтре задаётся байтами в виде \XX; остальные значения экранируются.
        string value = attribute == ObjectGuidField
            ? LdapValueHelper.GuidToFilterValue(uId) ?? escaped
            : escaped;
        return $"({attribute}={value})";
    }

    // Текст о полях внешнего идентификатора для сообщений об ошибках.
    internal static string GetExternalIdFieldsText(LdapSettingsModel settings)
    {
        // Shows the configured UId as entered, or else the full fallback key list joined with
        // commas.
        return !string.IsNullOrWhiteSpace(settings.Mapping.UId) ? settings.Mapping.UId : string.Join(", ", SidFields);
    }

    // Есть ли в каталоге пользователь с данным идентификатором по тому ключу, по которому он ищется.
    private bool UserExistsByUid(LdapConnection connection, LdapSettingsModel settings, string uId)
    {
        // One result and the "1.1" attribute list are enough, because only the presence of an
        // entry matters.
        var constraints = new LdapSearchConstraints
        {
            ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService),
            MaxResults = 1
        };

        try
        {
            return connection.Search(settings.DN, 2, BuildUidFilter(settings, uId), NoAttributes, false, constraints).HasMore();
        }
        catch (LdapException e) when (e.ResultCode == 4 || e is LdapReferralException)
        {
            // Лимит на размер в настройках сервера не значит, что пользователя нет: считаем найденным.
            return true;
        }
    }

    /// <summary>
    /// Reads all groups under GroupDn matching GroupFilter, optionally only those changed since
    /// changeDate. Each group is mapped to a role, and every role is cached for GetRole lookups.
    /// Both GroupDn and GroupFilter are required once groups are enabled. Roles without a Uid are
    /// logged but still returned; only entries with a blank DN are dropped.
    /// </summary>
    public List<AdminAddRoleToUser> GetAllRoles(LdapSettingsModel settings, bool isLoadMembers, int customerId, DateTime? changeDate)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.GroupEnabled)
        {
            return [];
        }

        if (string.IsNullOrWhiteSpace(settings.GroupDn) || string.IsNullOrEmpty(settings.GroupFilter))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start sync roles {SettingsServer};{SettingsGroupDn}", settings.Server,
                settings.GroupDn);
        }

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            // With isLoadMembers the attribute list is null, so the member attribute is not
            // excluded. Otherwise the mapped group attributes without the member field are
            // requested, plus modifyTimeStamp.
            var allAttributes = isLoadMembers
                ? null
                : GetAttributes(settings.GroupMapping)
                    ?.Select(x => x.Value.FromName)
                    .Except(new[] { settings.GroupMapping.Member?.ToLowerInvariantLocal() })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToArray();
            if (allAttributes != null)
            {
                var attributesWithChangeDate = allAttributes.ToList();
                attributesWithChangeDate.Add(ModifyTimestampField);
                allAttributes = attributesWithChangeDate.ToArray();
            }

            var searchConstrains = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };

            // Unlike the user filter, the group filter always gets the date condition when
            // changeDate is set.
            string filter = GetGroupDateFilter(settings.GroupFilter, changeDate, settings.GroupMapping);
            
            var addRoleRequests = SearchAllPages(
                    connection, settings.GroupDn, filter, allAttributes, searchConstrains, GroupPageSize,
                    x =>
                    {
                        var role = new AdminAddRoleToUser();
                        try
                        {
                            // The DN is lowercased before anything else, so SetRolesCache keys
                            // that fall back to the DN are lowercase.
                            role.Dn = x.Dn.ToLowerInvariantLocal();
                            var dict = GetAttributes(settings.GroupMapping);
                            IEnumerator enumerator = x.GetAttributeSet().GetEnumerator();
                            var stringBuilder = new StringBuilder(1024);
                            while (enumerator.MoveNext())
                            {
                                if (enumerator.Current is not LdapAttribute attribute)
                                {
                                    continue;
                                }
                                stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"{attribute.Name}={LdapValueHelper.ToLogValue(attribute.Name, attribute.StringValue)}");

                                MapAttributes(attribute, dict);
                            }

                            if (_logger.IsEnabled(LogLevel.Information))
                            {
                                _logger.LogInformation("Group Attributes:{StringBuilder}", stringBuilder);
                            }

                            MapGroupRequest(role, dict);

                            if (_logger.IsEnabled(LogLevel.Information))
                            {
                                _logger.LogInformation("Get role  with data: name:{Name}, ExternalId:{Uid};GroupFilter:{SettingsGroupFilter};DN:{Dn}",
                                    role.Name,
                                    role.Uid,
                                    settings.GroupFilter,
                                    role.Dn
                                );
                            }

                            if (string.IsNullOrEmpty(role.Uid))
                            {
                                _logger.LogWarning("Do not sync role: {Uid}",role.Uid);
                            }
                        }
                        catch (LdapReferralException e)
                        {
                            _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
                        }

                        return role;
                    })
                .Where(x => !string.IsNullOrWhiteSpace(x.Dn))
                .ToList();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Sync roles {SettingsServer};{SettingsGroupDn}; Filter={Filter}. Found:{RolesCount}", settings.Server, settings.GroupDn, filter, addRoleRequests.Count);
            }
            SetRolesCache(addRoleRequests, customerId);
            return addRoleRequests;
        }
    }

    /// <summary>
    /// Follows the simple paged-results protocol. Each request carries the cookie from the previous
    /// response, and paging stops when the server returns no cookie or an empty one. A server that
    /// returns no paging control therefore yields a single page. Every entry is passed through map,
    /// and referral answers are skipped.
    /// </summary>
    private List<T> SearchAllPages<T>(LdapConnection connection, string baseDn, string filter, string[] attributes, LdapSearchConstraints constraints, int pageSize, Func<LdapEntry, T> map)
    {
        var result = new List<T>();
        byte[] cookie = null;
        int page = 0;
        do
        {
            // SetControls replaces the controls on the shared constraints object on every page, so
            // callers must not rely on other controls they set on it.
            constraints.SetControls(new SimplePagedResultsControl(pageSize, cookie));
            ILdapSearchResults searchResults = connection.Search(baseDn, 2, filter, attributes, false, constraints);

            int entriesOnPage = 0;
            while (searchResults.HasMore())
            {
                LdapEntry entry;
                try
                {
                    entry = searchResults.Next();
                }
                catch (LdapReferralException e)
                {
                    // Without chasing referrals the server may answer with referrals instead of entries;
                    // skip those answers so the search still returns the entries the server did have to offer.
                    _logger.LogWarning("Skip LDAP referral while paging {BaseDn}, {ExMessage}", baseDn, e.Message);
                    continue;
                }

                entriesOnPage++;
                result.Add(map(entry));
            }

            // The cookie is read from the response controls. A results object that is not
            // LdapSearchResults yields null and ends the loop.
            cookie = (searchResults as LdapSearchResults)?.ResponseControls?
                .OfType<SimplePagedResultsControl>().FirstOrDefault()?.Cookie;

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("LDAP page {Page} for {BaseDn}: entries {EntriesCount}, more pages: {HasMore}",
                    page, baseDn, entriesOnPage, cookie is { Length: > 0 });
            }

            page++;
        } while (cookie != null && cookie.Length > 0);

        return result;
    }

    /// <summary>
    /// Checks group settings against the server and turns each outcome into a distinct error code.
    /// Referral answers and size-limit errors count as groups being found. The standard
    /// noSuchObject result (32) is logged and then reported like an empty search. Any other LDAP or
    /// I/O failure is reported as the server being unavailable.
    /// </summary>
    public void CheckGroups(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.GroupEnabled)
        {
            _logger.LogInformation("Check groups: skipped, groups are disabled for {SettingsServer}", settings.Server);
            return;
        }

        string settingsError = LdapValueHelper.GetGroupSettingsError(settings);
        if (settingsError != null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 55035, settingsError + " " + settings.Server);
        }

        using (LdapConnection connection = ConnectForGroupsCheck(settings))
        {
            // Достаточно одной записи без атрибутов, чтобы убедиться, что группы есть.
            var constraints = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService),
                MaxResults = 1
            };

            bool groupsFound = false;
            try
            {
                ILdapSearchResults results = connection.Search(
                    settings.GroupDn,
                    LdapConnection.ScopeSub,
                    settings.GroupFilter,
                    ["1.1"],
                    false,
                    constraints);
                if (results.HasMore())
                {
                    results.Next();
                    groupsFound = true;
                }
            }
            catch (LdapReferralException)
            {
                // Ссылку не проследовали — значит запись группы по этому DN есть.
                groupsFound = true;
            }
            catch (LdapException e) when (e.ResultCode == 4)
            {
                // Превышение лимита размера ответа значит, что группы есть.
                groupsFound = true;
            }
            catch (LdapException e) when (e.ResultCode == 32)
            {
                _logger.LogWarning(e, "Check groups: DN not found {SettingsServer};{SettingsGroupDn}", settings.Server, settings.GroupDn);
            }
            catch (Exception e) when (e is LdapException or IOException)
            {
                // Не удалось опросить сервер (обрыв связи, таймаут) — это недоступность, а не неверная конфигурация.
                _logger.LogError(e, "Check groups: search failed {SettingsServer};{SettingsGroupDn}", settings.Server, settings.GroupDn);
                throw new ApiException(ApiStatusCode.BadRequest, 55033, "LDAP server " + settings.Server + " is unavailable: " + e.Message);
            }

            if (groupsFound == false)
            {
                _logger.LogWarning("Check groups: no groups found {SettingsServer};{SettingsGroupDn};Filter={Filter}",
                    settings.Server, settings.GroupDn, settings.GroupFilter);
                throw new ApiException(ApiStatusCode.BadRequest, 55034,
                    "No groups found by DN " + settings.GroupDn + " and filter " + settings.GroupFilter);
            }

            _logger.LogInformation("Check groups: ok {SettingsServer};{SettingsGroupDn}", settings.Server, settings.GroupDn);
        }
    }

    /// <summary>
    /// Maps connection failures to API errors. A bind rejected with result code 49 becomes 55010,
    /// and every other failure except an existing ApiException becomes 55033 with the original
    /// message.
    /// </summary>
    private LdapConnection ConnectForGroupsCheck(LdapSettingsModel settings)
    {
        try
        {
            return GetLdapConnection(settings);
        }
        catch (LdapException e) when (e.ResultCode == 49)
        {
            _logger.LogError(e, "Check groups: authentication failed {SettingsServer}", settings.Server);
            throw new ApiException(ApiStatusCode.BadRequest, 55010, "LDAP " +
                                                                     settings.Login +
                                                                     " has not been Authenthicated");
        }
        catch (Exception e) when (e is not ApiException)
        {
            _logger.LogError(e, "Check groups: server is unavailable {SettingsServer}", settings.Server);
            throw new ApiException(ApiStatusCode.BadRequest, 55033, "LDAP server " +
                                                                     settings.Server + " is unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// The bound connection is not disposed here; it is handed to the LdapGroupReader together with
    /// the member attribute, the referral setting and a "server:port" label for its messages.
    /// </summary>
    public ILdapGroupReader OpenGroupReader(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.GroupMapping?.Member))
        {
            throw new InvalidOperationException("Group member attribute can not be empty " + settings.Server);
        }

        bool referralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService);
        return new LdapGroupReader(
            GetLdapConnection(settings),
            settings.GroupMapping.Member,
            referralFollowing,
            settings.Server + ":" + settings.Port,
            _logger);
    }

    /// <summary>
    /// Stores each role under the member value that users carry, and uses the role's DN when
    /// UserMemberField is empty, so GetRole finds it without a directory search. The lifetime
    /// argument is passed as 3600.
    /// </summary>
    private void SetRolesCache(List<AdminAddRoleToUser> roles, int customerId)
    {
        foreach (AdminAddRoleToUser role in roles)
        {
            string key = _roleKey(string.IsNullOrWhiteSpace(role.UserMemberField) ? role.Dn : role.UserMemberField, customerId);
            
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Set role in cache {Key} ", key);
            }
            _rolesCache.SetValue(key, role, 3600);
        }
    }

    /// <summary>
    /// Runs one user search with a paged control sized to allQueryLimit, or 100000 when it is null,
    /// and parses the results straight into requests. With add set, entries without an ExternalId
    /// are kept too. curPage and pageSize do not affect the request. LDAP errors are logged with DN
    /// and server, then rethrown.
    /// </summary>
    private ILdapSearchResults SearchLdapSearchResults(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize, int curPage, int pageSize, LdapConnection connection, int? cntTotal, int? allQueryLimit, ref int cntRead, ref List<AddAdminUserRequest> requests, bool add = false)
    {
        ILdapSearchResults searchResults;

        try
        {
            var constraints = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };

            constraints.SetControls(GetListControl(allQueryLimit ?? 100000));

            searchResults = GetLdapSearchResults(settings, connection, constraints, GetUserAttributes(settings));

            ParseSearchResult(settings, action, batchSize, cntTotal, ref cntRead, ref requests, add, searchResults);
        }
        catch (LdapException ex)
        {
            _logger.LogError(ex, "DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server,  ex.Message);

            throw;
        }

        return searchResults;
    }
    
    /// <summary>
    /// Maps entries until the results end or cntRead reaches a known cntTotal. A request is kept
    /// only if it has an ExternalId or add is set, and each full batch goes to action before a new
    /// list replaces the old one. A referral on one entry is logged and the loop continues; the
    /// entry still counts in cntRead.
    /// </summary>
    private void ParseSearchResult(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize, int? cntTotal, ref int cntRead, ref List<AddAdminUserRequest> requests, bool add, ILdapSearchResults searchResults)
    {
        while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
        {
            cntRead++;

            try
            {
                LdapEntry info = searchResults.Next();

                AddAdminUserRequest request = MapUserEntry(settings, info);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get contact number {CntRead} with data: contact.Email:{ContactEmail}, ExternalId:{ContactExternalId};Server:{SettingsServer}", 
                        cntRead,
                        request.Email,
                        request.ExternalId,
                        settings.Server);
                }
                
                if (add || !string.IsNullOrEmpty(request.ExternalId))
                {
                    requests.Add(request);
                }
                else
                {
                    _logger.LogWarning("Do not sync contact: {ContactEmail}", request.Email );
                }

                if (requests.Count == batchSize)
                {
                    action(requests);
                    requests = [];
                }
            }
            catch (LdapReferralException e)
            {
                _logger.LogError(e, "LdapReferralException exception, {ExMessage}", e.Message);
            }
        }
    }
    
    /// <summary>
    /// Searches the subtree under DN using settings.UserFilter, so callers must set that filter
    /// before calling.
    /// </summary>
    private static ILdapSearchResults GetLdapSearchResults(LdapSettingsModel settings, LdapConnection connection,
        LdapSearchConstraints constraints, string[] attributes)
    {
        return connection.Search(
            settings.DN,
            2,
            settings.UserFilter,
            attributes,
            false,
            constraints);
    }

    /// <summary>
    /// Connects and binds with the configured service account. A failed bind disposes the
    /// connection before rethrowing, so callers only receive bound connections that they then own.
    /// </summary>
    private LdapConnection GetLdapConnection(LdapSettingsModel settings)
    {
        LdapConnection connection = GetConnection(settings);

        try
        {
            connection.Bind(settings.Login, settings.Password);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Wraps the filter in an AND with a lower bound on the change-time attribute. For example,
    /// "(objectClass=person)" becomes
    /// "(&amp;(objectClass=person)(modifyTimeStamp&gt;=&lt;time&gt;))". A filter containing
    /// "memberof" is returned unchanged.
    /// </summary>
    private static string GetUserDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingModel mapping)
    {
        if (changeDate != null && !string.IsNullOrWhiteSpace(filter) && !filter.ToLowerInvariantLocal().Contains("memberof"))
        {
            string timestamp = string.IsNullOrWhiteSpace(mapping.ChangeDate) ? ModifyTimestampField : mapping.ChangeDate;
            filter = $"(&{filter}({timestamp}>={FormatLdapTime(changeDate.Value)}))";
        }

        return filter;
    }
    
    private static string FormatLdapTime(DateTime value)
    {
        // Local times are converted to UTC; Utc and Unspecified values are formatted as they are.
        DateTime utcValue = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return utcValue.ToString(AdTimeFormat, CultureInfo.InvariantCulture);
    }
    
    /// <summary>
    /// Same wrapping as GetUserDateFilter, but without the blank-filter and memberof exclusions.
    /// </summary>
    private static string GetGroupDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingGroupModel mapping)
    {
        if (changeDate != null)
        {
            string timestamp = string.IsNullOrWhiteSpace(mapping.ChangeDate) ? ModifyTimestampField : mapping.ChangeDate;
            filter = $"(&{filter}({timestamp}>={FormatLdapTime(changeDate.Value)}))";
        }

        return filter;
    }

    /// <summary>
    /// Opens a TCP connection without binding. With SSL, the certificate delegate accepts only
    /// certificates that show no policy errors. A missing or zero port becomes 389, even when SSL
    /// is on. The connection is disposed if Connect throws.
    /// </summary>
    private LdapConnection GetConnection(LdapSettingsModel settings)
    {
        var lcon = new LdapConnection();
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start connect to {SettingsServer}", settings.Server);
        }
        if (settings.UseSsl.GetValueOrDefault())
        {
            lcon.SecureSocketLayer = true;
            lcon.UserDefinedServerCertValidationDelegate += (_, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        int port = settings.Port.GetValueOrDefault(389);

        if (port == 0)
        {
            port = 389;
        }
        
        // The value 2000 is passed straight to the client's ConnectionTimeout.
        lcon.ConnectionTimeout = 2000;

        try
        {
            lcon.Connect(settings.Server, port);
            return lcon;
        }
        catch
        {
            lcon.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Succeeds when the service-account bind works; a rejected bind surfaces as the LdapException
    /// from GetLdapConnection, and an unbound connection as ApiException 55010.
    /// </summary>
    public void Test(LdapSettingsModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);


        using (LdapConnection connection = GetLdapConnection(settings))
        {
            var constraints = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };
            
            constraints.SetControls(
                new LdapSortControl(
                    new LdapSortKey("sn"),
                    true),
                GetListControl(0, 10));
            
            if (!connection.Bound)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 55010, "LDAP " + settings.Login + " has not been Authenthicated");
            }
        }
    }

    /// <summary>
    /// Returns the server's content count from the virtual-list response control, or null when
    /// there is none. SingleOrDefault throws if the response carries more than one such control.
    /// </summary>
    private static int? GetTotalCount(LdapSearchResults results)
    {
        LdapVirtualListResponse control = results?.ResponseControls?
            .Select(c => new { c, r = c as LdapVirtualListResponse })
            .Where(a => a.r != null)
            .Select(a => a.r)
            .SingleOrDefault();

        if (control != null)
        {
            return control.ContentCount;
        }

        return null;
    }

    private static LdapControl GetListControl(int page, int pageSize)
    {
        // The virtual-list window is 1-based: page 0 with size 10 asks for entries 1 through 10,
        // with no entries before the target and nine after it.
        int startIndex = (page * pageSize) + 1;
        int beforeIndex = 0;
        int afterIndex = pageSize - 1;
        var contextID = 0;

        return new LdapVirtualListControl(startIndex, beforeIndex, afterIndex, contextID);
    }
    
    private static LdapControl GetListControl(int pageSize)
    {
        // A paged-results control without a cookie, which asks only for the first page of pageSize
        // entries.
        return new SimplePagedResultsControl(pageSize, null);
    }

    public IEnumerable<AddAdminUserRequest> GetAllUsers(LdapSettingsModel settings)
    {
        var requests = new List<AddAdminUserRequest>();
        // Each batch is appended to one list, so the whole directory result is held in memory
        // before it is returned.
        GetAllUsers(settings, requests.AddRange, 100);

        return requests;
    }

    /// <summary>
    /// Lists the attributes requested at login. Each mapped name is used as entered, or a default
    /// name when it is empty or the mapping is null. displayname is always requested, and the phone
    /// attributes only when they are mapped.
    /// </summary>
    private static List<string> AdFields(LdapFieldsMappingModel mapping)
    {
        var attributes = new List<string>();

        var hasMapping = mapping != null;

        attributes.Add(hasMapping && !string.IsNullOrEmpty(mapping.FirstName) ? mapping.FirstName : "givenname");
        attributes.Add(hasMapping && !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName : "sn");
        attributes.Add("displayname");
		attributes.Add(hasMapping && !string.IsNullOrEmpty(mapping.Email) ? mapping.Email : "mail");

		if (hasMapping && HasMappingField(mapping.Phone))
		{
			attributes.Add(mapping.Phone);
		}
		if (hasMapping && HasMappingField(mapping.AdditionalPhoneNumber))
        {
            attributes.Add(mapping.AdditionalPhoneNumber);
        }

        attributes.Add(hasMapping && !string.IsNullOrEmpty(mapping.Login) ? mapping.Login : "samaccountname");
        attributes.Add(hasMapping && !string.IsNullOrEmpty(mapping.PrincipalName) ? mapping.PrincipalName : "userprincipalname");

        return attributes;
    }

    private static void ApplyPhoneMappingOptions(AddAdminUserRequest contact, LdapFieldsMappingModel mapping)
    {
        // The update flags follow whether a phone attribute is mapped, so an unmapped phone field
        // leaves the stored phone untouched.
        contact.ShouldUpdatePhone = HasMappingField(mapping?.Phone);
        contact.ShouldUpdateAdditionalPhoneNumber = HasMappingField(mapping?.AdditionalPhoneNumber);
    }

    private static bool HasMappingField(string field)
    {
        return !string.IsNullOrWhiteSpace(field);
    }

    /// <summary>
    /// Builds a fresh user attribute dictionary keyed by the Field constants. Every FromName is
    /// lowercased, because MatchAttributes compares it with the lowercased attribute name. A
    /// FromName may also be an expression: "{attr}" templates, "attr[n]" index picks, or
    /// "attr==value" and "attr!=value" flags. A null mapping gives an empty dictionary, and then no
    /// field is filled.
    /// </summary>
    private static Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingModel mapping)
    {
        var dictForAdd = new Dictionary<string, LdapAttributeModel>(10);
        if (mapping == null)
        {
            return dictForAdd;
        }

        // A configured UId replaces the whole set of fallback key attributes below.
        if (!string.IsNullOrWhiteSpace(mapping.UId))
        {
            dictForAdd[FieldUId] = new LdapAttributeModel { Name = FieldUId, FromName = mapping.UId.ToLowerInvariantLocal() };
        }
        else
        {
            dictForAdd[FieldAdUId] = new LdapAttributeModel { Name = FieldAdUId, FromName = "objectSid".ToLowerInvariantLocal()};
            dictForAdd[FieldIpaUId] = new LdapAttributeModel { Name = FieldIpaUId, FromName = "ipaNTSecurityIdentifier".ToLowerInvariantLocal()};
            dictForAdd[FieldIpaUniqueId] = new LdapAttributeModel { Name = FieldIpaUniqueId, FromName = FieldIpaUniqueId.ToLowerInvariantLocal()};
            dictForAdd[FieldUidNumber] = new LdapAttributeModel { Name = FieldIpaUniqueId, FromName = FieldUidNumber.ToLowerInvariantLocal()};
            dictForAdd["uid"] = new LdapAttributeModel { Name = FieldUId, FromName = "uid".ToLowerInvariantLocal() };
            
        }

        dictForAdd[FieldNotes] = new LdapAttributeModel { Name = FieldNotes, FromName = !string.IsNullOrEmpty(mapping.Notes) ? mapping.Notes.ToLowerInvariantLocal() : "description"};
        

        dictForAdd[FieldSecondName] = new LdapAttributeModel { Name = FieldSecondName, FromName = !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName.ToLowerInvariantLocal() : "sn" };
        dictForAdd[FieldMiddleName] = new LdapAttributeModel
        {
            Name = FieldMiddleName,
            FromName = !string.IsNullOrEmpty(mapping.MiddleName) ? mapping.MiddleName.ToLowerInvariantLocal() : "cn[2]"
        };

        dictForAdd[FieldFirstName] = new LdapAttributeModel
        {
            Name = FieldFirstName,
            FromName = !string.IsNullOrEmpty(mapping.FirstName) ? mapping.FirstName.ToLowerInvariantLocal() : "givenname[0]"
        };

        if (HasMappingField(mapping.Phone))
        {
            dictForAdd[FieldPhone] = new LdapAttributeModel { Name = FieldPhone, FromName = mapping.Phone.ToLowerInvariantLocal() };
        }
        if (HasMappingField(mapping.AdditionalPhoneNumber))
        {
            dictForAdd[FieldPhoneNumber] = new LdapAttributeModel { Name = FieldPhoneNumber, FromName = mapping.AdditionalPhoneNumber.ToLowerInvariantLocal() };
        }

        dictForAdd[FieldLogin] = new LdapAttributeModel
        {
            Name = FieldLogin,
            FromName = !string.IsNullOrEmpty(mapping.Login) ? mapping.Login.ToLowerInvariantLocal() : "samaccountname".ToLowerInvariantLocal()
        };
        
        dictForAdd[FieldDepartment] = new LdapAttributeModel
        {
            Name = FieldDepartment,
            FromName =  !string.IsNullOrEmpty(mapping.Department) ? mapping.Department.ToLowerInvariantLocal() : FieldDepartment
        };
        
        dictForAdd[FieldPrincipalName] = new LdapAttributeModel
            { Name = FieldPrincipalName, FromName = !string.IsNullOrEmpty(mapping.PrincipalName) ? mapping.PrincipalName.ToLowerInvariantLocal() : "userprincipalname" };
        dictForAdd[FieldEmail] = new LdapAttributeModel
        {
            Name = FieldEmail, FromName = !string.IsNullOrEmpty(mapping.Email) ? mapping.Email.ToLowerInvariantLocal() : "mail"
        };

        if (!string.IsNullOrWhiteSpace(mapping.Organization))
        {
            dictForAdd[FieldOrg] = new LdapAttributeModel { Name = FieldOrg, FromName = mapping.Organization.ToLowerInvariantLocal() };
        }

        if (!string.IsNullOrWhiteSpace(mapping.City))
        {
            dictForAdd[FieldCity] = new LdapAttributeModel { Name = FieldCity, FromName = mapping.City.ToLowerInvariantLocal() };
        }

        if (!string.IsNullOrWhiteSpace(mapping.Position))
        {
            dictForAdd[FieldPosition] = new LdapAttributeModel { Name = FieldPosition, FromName = mapping.Position.ToLowerInvariantLocal() };
        }
        
        dictForAdd[FieldManager] = new LdapAttributeModel { Name = FieldManager, FromName = "manager".ToLowerInvariantLocal() };
        
        if (!string.IsNullOrWhiteSpace(mapping.IsDeleted))
        {
            dictForAdd[FieldBlocked] = new LdapAttributeModel { Name = FieldBlocked, FromName = mapping.IsDeleted.ToLowerInvariantLocal() };
        }

        if (!string.IsNullOrWhiteSpace(mapping.GroupMember))
        {
            dictForAdd[FieldGroupMemberField] = new LdapAttributeModel { Name = FieldInUserMemberAdField, FromName = mapping.GroupMember.ToLowerInvariantLocal() };
        }
        else
        {
            // Without an explicit group field, both memberOf and member are collected, and
            // MapUserRoles chooses between them.
            dictForAdd[FieldGroupMemberAdField] = new LdapAttributeModel { Name = FieldInUserMemberAdField, FromName ="memberOf".ToLowerInvariantLocal() };
            dictForAdd[FieldGroupMemberIpaField] = new LdapAttributeModel { Name = FieldInUserMemberIpaField, FromName = "member".ToLowerInvariantLocal() };
        }
        
        if (!string.IsNullOrWhiteSpace(mapping.Image))
        {
            dictForAdd[FieldImage] = new LdapAttributeModel { Name = FieldImage, FromName = mapping.Image.ToLowerInvariantLocal() };
        }
        else
        {
            dictForAdd[FieldThumbnailPhoto] = new LdapAttributeModel { Name = FieldThumbnailPhoto, FromName = "thumbnailPhoto".ToLowerInvariantLocal() };
            dictForAdd[FieldJpegPhoto] = new LdapAttributeModel { Name = FieldJpegPhoto, FromName = "jpegPhoto".ToLowerInvariantLocal() };
        }

        dictForAdd[FieldDirectReports] = new LdapAttributeModel { Name = FieldDirectReports, FromName = "directReports".ToLowerInvariantLocal()};
        
        if (!string.IsNullOrWhiteSpace(mapping.TeamNumber))
        {
            dictForAdd[FieldTeamNumber] = new LdapAttributeModel { Name = FieldTeamNumber, FromName = mapping.TeamNumber.ToLowerInvariantLocal()};
        }
        
        if (!string.IsNullOrWhiteSpace(mapping.LinkEmail))
        {
            dictForAdd[FieldLinkEmail] = new LdapAttributeModel { Name = FieldLinkEmail, FromName = mapping.LinkEmail.ToLowerInvariantLocal()};
        }

        return dictForAdd;
    }
    
    /// <summary>
    /// Builds the group attribute dictionary. Its "Uid", "Description" and "Name" keys are string
    /// literals that MapGroupRequest matches by the model's Name. When UserMemberField is empty,
    /// distinguishedName is captured instead, so roles are keyed by DN.
    /// </summary>
    private static Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingGroupModel mapping)
    {
        var dictForAdd = new Dictionary<string, LdapAttributeModel>(10);
        if (mapping == null)
        {
            return dictForAdd;
        }

        if (!string.IsNullOrWhiteSpace(mapping.Uid))
        {
            dictForAdd["Uid"] = new LdapAttributeModel { Name = "Uid", FromName = mapping.Uid.ToLowerInvariantLocal() };
        }
        if (!string.IsNullOrWhiteSpace(mapping.Description))
        {
            dictForAdd["Description"] = new LdapAttributeModel { Name = "Description", FromName = mapping.Description.ToLowerInvariantLocal() };
        }
        if (!string.IsNullOrWhiteSpace(mapping.Member))
        {
            dictForAdd[FieldMember] = new LdapAttributeModel { Name = FieldMember, FromName = mapping.Member.ToLowerInvariantLocal() };
        }
        if (!string.IsNullOrWhiteSpace(mapping.Name))
        {
            dictForAdd["Name"] = new LdapAttributeModel { Name = "Name", FromName = mapping.Name.ToLowerInvariantLocal() };
        }
        if (!string.IsNullOrWhiteSpace(mapping.UserMemberField))
        {
            dictForAdd[FieldInUserMemberField] = new LdapAttributeModel { Name = FieldInUserMemberField, FromName = mapping.UserMemberField.ToLowerInvariantLocal() };
        }
        else
        {
            dictForAdd[FieldInUserMemberAdField] = new LdapAttributeModel
            { Name = FieldInUserMemberAdField, FromName = "distinguishedName".ToLowerInvariantLocal() };
        }
        
        return dictForAdd;
    }

    /// <summary>
    /// Offers one attribute to every model not yet marked Found, so a field filled by an earlier
    /// attribute is not overwritten by a later one. The snapshot taken by ToList enumerates the
    /// models while MatchAttributes changes them.
    /// </summary>
    private static void MapAttributes(LdapAttribute attribute, Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        string attributeName = attribute.Name.ToLowerInvariantLocal();

        foreach (var attr in mapping.Values.ToList().Where(attr => !attr.Found))
        {
            MatchAttributes(attribute, attr, attributeName);
        }

    }

    /// <summary>
    /// Matches one attribute against one model in four forms, checked in order: template, index,
    /// flag comparison, plain name. A match changes the model in place, including FromName for
    /// templates and index picks, so each dictionary serves a single entry.
    /// </summary>
    private static void MatchAttributes(LdapAttribute attribute, LdapAttributeModel m, string name)
    {
        if (attribute == null)
        {
            return;
        }

        string fromName = m.FromName;

        m.Values ??= [];

        string toMatchValue = "{" + name + "}";
        string toMatchValueIndex = name + "[";

        // Template form. For example, FromName "{givenname} {sn}" with givenname "A" becomes "A
        // {sn}" and stays unfound while a '{' remains. When sn "B" arrives, it becomes "A B" and
        // is marked Found. For a multi-valued attribute, each value is substituted into the same
        // starting text, so Values gets one result per value and Value holds the last one.
        if (fromName.Contains(toMatchValue))
        {
            foreach (string attributeStringValue in attribute.StringValueArray)
            {
                string to = fromName.Replace(toMatchValue, attributeStringValue);
                m.FromName = to;
                m.Value = to;
                m.Found = !m.FromName.Contains('{');
                m.Values.Add(to);
            }

            m.BytesValue = attribute.ByteValue;

            return;
        }

        // Index form, "name[n]". A single-valued attribute is split on whitespace and word n is
        // taken; with several values, value n is taken. For example, "cn[2]" with cn "A B C" gives
        // "C". An index past the end records nothing, but the bytes are still stored.
        if (fromName.Contains(toMatchValueIndex))
        {
            Match words = RegexArray.Match(fromName);
            if (words.Success && int.TryParse(words.Groups["word"].Value, out int attributeIndex))
            {
                string toMatchValueIndexEnd = "[";
                if (attribute.StringValueArray.Length == 0)
                {
                    string[] attributeValues = Regex.Split(attribute.StringValue, "\\s+", RegexOptions.Compiled);
                    if (attributeValues.Length > attributeIndex)
                    {
                        string to = fromName.Replace($"{toMatchValueIndex}{attributeIndex}]", attributeValues[attributeIndex]);
                        m.FromName = to;
                        m.Value = to;
                        m.Found = !m.FromName.Contains(toMatchValueIndexEnd);
                        m.Values.Add(to);
                    }
                }
                else if (attribute.StringValueArray.Length == 1)
                {
                    string[] attributeValues = Regex.Split(attribute.StringValue, "\\s+", RegexOptions.Compiled);
                    if (attributeValues.Length > attributeIndex)
                    {
                        string to = fromName.Replace($"{toMatchValueIndex}{attributeIndex}]", attributeValues[attributeIndex]);
                        m.FromName = to;
                        m.Value = to;
                        m.Found = !m.FromName.Contains(toMatchValueIndexEnd);
                        m.Values.Add(to);
                    }
                }
                else
                {
                    for (int i = 0; i < attribute.StringValueArray.Length; i++)
                    {
                        if (i == attributeIndex)
                        {
                            string attributeValue = attribute.StringValueArray[i];
                            string to = fromName.Replace($"{toMatchValueIndex}{attributeIndex}]", attributeValue);
                            m.FromName = to;
                            m.Value = to;
                            m.Found = !m.FromName.Contains(toMatchValueIndexEnd);
                            m.Values.Add(to);
                        }
                    }
                }
            }

            m.BytesValue = attribute.ByteValue;

            return;
        }

        // Flag form. For example, "status==disabled" sets Value "1" and Found when the status
        // attribute equals "disabled", otherwise "0". An expression whose attribute name differs
        // from this one records nothing, and an expression never falls through to the plain match.
        if (fromName.Contains("=="))
        {
            string[] matchValues = fromName.Split("==", StringSplitOptions.RemoveEmptyEntries);

            if (matchValues.Length > 1)
            {
                string attributeName = matchValues[0];
                string attributeValue = matchValues[1];

                if (string.Equals(name, attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    if (attribute.StringValue != null && attribute.StringValue == attributeValue)
                    {
                        m.Value = "1";
                        m.Found = true;
                    }
                    else
                    {
                        m.Value = "0";
                    }

                    m.BytesValue = attribute.ByteValue;

                    return;
                }
            }
        }
        else if (fromName.Contains("!="))
        {
            string[] matchValues = fromName.Split("!=", StringSplitOptions.RemoveEmptyEntries);

            if (matchValues.Length > 1)
            {
                string attributeName = matchValues[0];
                string attributeValue = matchValues[1];

                if (string.Equals(name, attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    if (attribute.StringValue != null && attribute.StringValue == attributeValue)
                    {
                        m.Value = "0";
                        m.Found = true;
                    }
                    else
                    {
                        m.Value = "1";
                    }

                    m.BytesValue = attribute.ByteValue;

                    return;
                }
            }
        }
        else if (m.FromName == name)
        {
            foreach (var attributeStringValue in attribute.StringValueArray)
            {
                m.Value = attributeStringValue;
                m.Found = true;
                m.Values.Add(attributeStringValue);
            }

            m.BytesValue = attribute.ByteValue;
        }
    }

    /// <summary>
    /// Copies found group values onto the role by each model's Name. Uid goes through
    /// GetGroupUniqueId, while OriginalUid keeps the raw value. Members are appended, and a
    /// UserMemberField is set only from a non-blank value.
    /// </summary>
    private void MapGroupRequest(AdminAddRoleToUser request, Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        foreach (var m in mapping.Values.ToList())
        {
            if (m != null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}",m.ToString());
                }

                if ("Name" == m.Name)
                {
                    request.Name = m.Value;
                }

                if ("Description" == m.Name)
                {
                    request.Description = m.Value;
                }

                if ("Uid" == m.Name)
                {
                    request.Uid = GetGroupUniqueId(m);
                    request.OriginalUid = m.Value;
                }

                if (FieldMember == m.Name)
                {
                    if (m.Values.FastAny())
                    {
                        request.Members.AddRange(m.Values);
                    }
                }

                if (FieldInUserMemberField == m.Name)
                {
                    if (!string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.UserMemberField = m.Value;
                    }
                }

                if (FieldInUserMemberAdField == m.Name)
                {
                    if (!string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.UserMemberField = m.Value;
                    }
                }

                if (FieldInUserMemberIpaField == m.Name)
                {
                    if (!string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.UserMemberField = m.Value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies found user values onto the request by each model's Name. Login is lowercased, a
    /// non-empty Email also sets IsConfirmed, and City fills Address. ExternalId is assigned only
    /// while it is still blank, so once one key model has set it the rest are ignored, and which
    /// key wins depends on the dictionary's enumeration order.
    /// </summary>
    private void MapRequest(AddAdminUserRequest request, Dictionary<string, LdapAttributeModel> mapping)
    {
        if (!mapping.FastAny())
        {
            return;
        }

        foreach (var m in mapping.Values.ToList())
        {
            if (m != null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{ToString}",m.ToString());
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
                    request.Login = m.Value?.ToLowerInvariantLocal();
                }

                if (FieldPrincipalName == m.Name)
                {
                    request.LoginLdap = m.Value;
                }

                if (FieldEmail == m.Name)
                {
                    request.Email = m.Value;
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

                if (FieldBlocked == m.Name && !string.IsNullOrEmpty(m.Value))
                {
                    // Флаг отключения может быть записан и числом ("1"/"0"). Пустое или непонятное
                    // значение оставляет пользователя без изменений.
                    if (LdapValueHelper.TryParseBlocked(m.Value, out bool isBlocked))
                    {
                        request.IsBlocked = isBlocked;
                    }
                }

                if (string.IsNullOrWhiteSpace(request.ExternalId))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("{FieldUId} == {Name}", FieldUId, m.Name);
                    }
                    if (FieldUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        // The generic key goes through GetUniqueId, so objectSid and objectGUID
                        // bytes become text, while any other attribute keeps its string value.
                        request.ExternalId = GetUniqueId(m);
                    }

                    if (FieldIpaUniqueId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
                        request.ExternalId = m.Value;
                    }

                    if (FieldAdUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                    {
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
    /// Picks the id text by source attribute: SID bytes for objectsid, GUID bytes for objectguid,
    /// and the string value otherwise. The comparison is ordinal against FromName, so it relies on
    /// the lowercasing done in GetAttributes.
    /// </summary>
    private string GetUniqueId(LdapAttributeModel ldapAttributeModel)
    {
        if (string.Equals("objectsid", ldapAttributeModel.FromName, StringComparison.Ordinal))
        {
            return GetSecurityIdentifier(ldapAttributeModel);
        }

        // objectGUID приходит байтами и переводится в строку GUID.
        if (string.Equals(ObjectGuidField, ldapAttributeModel.FromName, StringComparison.Ordinal))
        {
            return ConvertByteToStringGuid(ldapAttributeModel.BytesValue);
        }

        return ldapAttributeModel.Value;
    }
    
    /// <summary>
    /// Внешний id группы: для objectGUID — строка GUID из байтов атрибута, иначе как для пользователя.
    /// </summary>
    private string GetGroupUniqueId(LdapAttributeModel ldapAttributeModel)
    {
        // If the GUID bytes cannot be converted, an error is logged and GetUniqueId is tried,
        // which converts the same bytes again through ConvertByteToStringGuid.
        if (string.Equals(ObjectGuidField, ldapAttributeModel.FromName, StringComparison.Ordinal))
        {
            string guid = LdapValueHelper.ConvertGuidToString(ldapAttributeModel.BytesValue);
            if (!string.IsNullOrEmpty(guid))
            {
                return guid;
            }

            _logger.LogError("Group objectGUID is not 16 bytes, length {Length}", ldapAttributeModel.BytesValue?.Length);
        }

        return GetUniqueId(ldapAttributeModel);
    }

    /// <summary>
    /// The same selection made from a raw attribute, matched by attribute name ignoring case; used
    /// when entries are read for key fields only.
    /// </summary>
    private string GetUniqueId(LdapAttribute attribute)
    {
        if (string.Equals("objectsid", attribute.Name, StringComparison.OrdinalIgnoreCase))
        {
            return ConvertByteToStringSid(attribute.ByteValue);
        }

        if (string.Equals(ObjectGuidField, attribute.Name, StringComparison.OrdinalIgnoreCase))
        {
            return ConvertByteToStringGuid(attribute.ByteValue);
        }

        return attribute.StringValue;
    }
    
    private string GetSecurityIdentifier(LdapAttributeModel attribute)
    {
        return ConvertByteToStringSid(attribute.BytesValue);
    }

    /// <summary>
    /// Returns whatever LdapValueHelper.ConvertGuidToString produces, and logs an error with the
    /// byte length when the result is empty.
    /// </summary>
    private string ConvertByteToStringGuid(byte[] guidBytes)
    {
        string guid = LdapValueHelper.ConvertGuidToString(guidBytes);
        if (string.IsNullOrEmpty(guid))
        {
            _logger.LogError("ConvertByteToStringGuid invalid objectGUID, length {Length}", guidBytes?.Length);
        }

        return guid;
    }

    /// <summary>
    /// A null byte array returns an empty string, so callers treat it as a missing id rather than
    /// failing.
    /// </summary>
    private string ConvertByteToStringSid(byte[] sidBytes)
    {
        if (sidBytes == null)
        {
            _logger.LogError("ConvertByteToStringSid sidBytes is null");
            return string.Empty;
        }

        string sidString = LdapValueHelper.ConvertSidToString(sidBytes);
        if (string.IsNullOrEmpty(sidString))
        {
            _logger.LogError("ConvertByteToStringSid invalid SID, length {Length}", sidBytes.Length);
        }

        return sidString;
    }

    /// <summary>
    /// Уникальный идентификатор записи из каталога: значение первого из списка полей, которое заполнено,
    /// иначе любое заполненное значение. Возвращает пустую строку, если ни одно поле не заполнено.
    /// </summary>
    private string GetEntryUniqueId(LdapAttributeSet attributeSet, IReadOnlyList<string> fields, StringBuilder log = null)
    {
        // The dictionary ignores case, and TryAdd keeps the first value per attribute name. For
        // example, with the fallback key list and an entry holding uidNumber "1001" and uid
        // "user1", the result is "1001", because uidNumber comes first in the list.
        var ldapAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerator enumerator = attributeSet?.GetEnumerator();
        while (enumerator != null && enumerator.MoveNext())
        {
            if (enumerator.Current is not LdapAttribute attribute)
            {
                continue;
            }

            string attributeValue = GetUniqueId(attribute);

            if (log != null)
            {
                log.AppendLine(CultureInfo.InvariantCulture, $"User attribute:{attribute.Name}={attributeValue}");
            }

            if (!string.IsNullOrWhiteSpace(attributeValue))
            {
                ldapAttributes.TryAdd(attribute.Name, attributeValue);
            }
        }

        foreach (string field in fields)
        {
            if (ldapAttributes.TryGetValue(field, out string uid))
            {
                return uid;
            }
        }

        // When no listed field is present, the first non-blank value that the dictionary
        // enumerates is returned.
        return ldapAttributes.Values.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Expects a positive batchSize. For example, 250 ids with a batch size of 100 produce calls
    /// with 100, 100 and 50 ids, each a new list.
    /// </summary>
    private static void InvokeInBatches(List<string> uids, Action<List<string>> action, int batchSize)
    {
        for (int i = 0; i < uids.Count; i += batchSize)
        {
            action(uids.Skip(i).Take(batchSize).ToList());
        }
    }

    /// <summary>
    /// Adds an entry at settings.DN with object classes top and person, bound as the service
    /// account. Any failure is logged with DN and server and rethrown.
    /// </summary>
    public void AddLdap(LdapSettingsModel settings, string password, int count)
    {
        ArgumentNullException.ThrowIfNull(settings);

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            try
            {
                var attributeSet = new LdapAttributeSet
                {
                    new LdapAttribute("objectClass", "top"),
                    new LdapAttribute("objectClass", "person"),
                };

                var entry = new LdapEntry(settings.DN, attributeSet);

                connection.Add(entry);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DN:{SettingsDn};Server:{SettingsServer};{EMessage}", settings.DN, settings.Server, e.Message);

                throw;
            }
        }
    }

    /// <summary>
    /// Finds entries whose manager attribute equals dn within the user filter, and returns the ids
    /// of all entries found.
    /// </summary>
    public AddUserManager GetSubordinatesByDn(LdapSettingsModel settings, string dn)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (string.IsNullOrWhiteSpace(settings.DN))
        {
            throw new InvalidOperationException("DN can not be empty " + settings.Server);
        }

        // Подчинённые ищутся по атрибуту manager в пределах пользовательского фильтра.
        string userFilter = string.IsNullOrWhiteSpace(settings.UserFilter) ? "(objectclass=*)" : settings.UserFilter.Trim();
        if (!userFilter.StartsWith('('))
        {
            userFilter = "(" + userFilter + ")";
        }
        string filter = $"(&{userFilter}(manager={LdapValueHelper.EscapeFilterValue(dn)}))";

        // The same key field choice as GetUIdsFields: the configured UId alone, or else all
        // fallback keys.
        List<string> uidLists = !string.IsNullOrWhiteSpace(settings.Mapping.UId)
            ? [settings.Mapping.UId.ToLowerInvariantLocal()]
            : SidFields.ToList();

        var result = new AddUserManager { Uids = [] };

        using (LdapConnection connection = GetLdapConnection(settings))
        {
            var constraints = new LdapSearchConstraints
            {
                ReferralFollowing = settings.ReferralFollowing ?? MessageSettingsHelper.ReferralFollowing(_messageSettingsService)
            };

            ILdapSearchResults searchResults = connection.Search(
                settings.DN,
                2,
                filter,
                uidLists.ToArray(),
                false,
                constraints);

            // Unlike the paged readers, this loop does not catch referral exceptions per entry, so
            // a referral answer ends the call with an exception.
            while (searchResults.HasMore())
            {
                LdapEntry info = searchResults.Next();

                var stringBuilder = new StringBuilder(1020);

                string foundValue =
                    GetEntryUniqueId(info.GetAttributeSet(), uidLists, stringBuilder);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Load subordinate by filter: {Filter}. Uid: {Uid}", filter, foundValue);
                    _logger.LogInformation("{StringBuilder}", stringBuilder);
                }

                if (!string.IsNullOrWhiteSpace(foundValue))
                {
                    result.Uids.Add(foundValue);
                }
                else
                {
                    _logger.LogWarning("Not found enique identificator for AD object");
                }
            }
        }

        return result;
    }
}
