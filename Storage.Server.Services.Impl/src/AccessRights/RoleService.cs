/*
 * Manages roles and their links to users, customers and viewing rights. Most read methods query an
 * in-memory snapshot of all roles, rebuilt from the repositories and refreshed about every 45
 * seconds or right away after a write. Each user's expanded role list is cached per user. Writes
 * go to the repositories first, then force a snapshot rebuild, then clear the user caches.
 * Assignment changes publish a bell notification on the bus for each role, then push the user to
 * export, and role saves, updates and deletes notify federation last.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Services.Customers;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Users;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.AccessRights;

/// <summary>
/// Класс с реализацией методов для работы с ролями.
/// </summary>
public sealed class RoleService(
    IRoleRepository roleRepository,
    ICustomerRepository customerRepository,
    ICache<string, CounterContainer> customerUsersCountCache,
    IExportUserOtherSystemService exportUserOtherSystemService,
    ICache<long, User> cacheUser,
    ICustomerScopeAccessService customerScopeAccessService,
    ISingleRmqBus bus,
    IRoleAccessRightsRepository roleAccessRightsRepository,
    IMessageSettingsService messageSettingsService,
    IPermissionRoleRepository permissionRoleRepository,
    IAdminService adminService,
    IFederationChangeNotifier federationChangeNotifier)
    : IRoleService
{
    private readonly IRoleRepository _roleRepository = roleRepository;

    private readonly ICustomerRepository _customerRepository = customerRepository;

    /// <summary>
    /// Per-user cache of expanded role lists, keyed by user id; a null entry means the list has to
    /// be computed again.
    /// </summary>
    private readonly Cache<long, List<Role>> _rolesCache = new Cache<long, List<Role>>(10);

    /// <summary>
    /// Per-customer user counts, keyed by the string from GetKey, used when counting users of
    /// Customer-type roles.
    /// </summary>
    private readonly ICache<string, CounterContainer> _customerUsersCountCache =
        customerUsersCountCache;

    /// <summary>
    /// Snapshot of every role by id, with Parent and ViewAccessRoles filled in. It is null until
    /// the first rebuild, and a rebuild swaps in a whole new dictionary rather than changing this
    /// one in place.
    /// </summary>
    private Dictionary<long, Role> _all;

    private ICache<long, User> _cacheUser = cacheUser;

    private readonly ICustomerScopeAccessService _customerScopeAccessService =
        customerScopeAccessService;

    private readonly IExportUserOtherSystemService _exportUserOtherSystemService =
        exportUserOtherSystemService;

    private readonly IBusManager _bus = bus;

    private readonly IRoleAccessRightsRepository _roleAccessRightsRepository =
        roleAccessRightsRepository;

    private readonly IMessageSettingsService _messageSettingsService = messageSettingsService;

    private readonly IPermissionRoleRepository _permissionRoleRepository =
        permissionRoleRepository;

    private readonly IAdminService _adminService = adminService;

    private readonly IFederationChangeNotifier _federationChangeNotifier =
        federationChangeNotifier;


    /// <summary>
    /// Builds the cache key for a customer's user count, e.g. customer 42 gives
    /// "42_customer_users".
    /// </summary>
    private static string GetKey(int x)
    {
        return $"{x}_customer_users";
    }

    /// <summary>
    /// Every read of the snapshot goes through here, so each access may rebuild it or start a
    /// background refresh.
    /// </summary>
    private Dictionary<long, Role> All
    {
        get
        {
            Init();
            return _all;
        }
    }

    /// <summary>
    /// Serialises snapshot rebuilds so that only one thread reloads from the repositories at a
    /// time.
    /// </summary>
    private readonly object _sync = new object();

    /// <summary>
    /// Starts at construction time, so the 45-second age check can't trigger a refresh before _all
    /// is first filled; only the null check does that.
    /// </summary>
    private DateTime _lastUpdate = DateTime.UtcNow;

    /// <summary>
    /// When there is no snapshot yet, or force is set, the rebuild runs on the caller's thread, so
    /// the caller sees the new data. Otherwise a background task is started and not awaited, and
    /// the caller keeps reading the current snapshot, which may be up to about 45 seconds old.
    /// </summary>
    private void Init(bool force = false)
    {
        if (_all == null || force)
        {
            InitLocal(force);
            return;
        }

        Task.Factory.StartNew(() =>
        {
            InitLocal(force);
        }).ConfigureAwait(false);
    }

    private void InitLocal(bool force)
    {
        // Double-checked test: the unlocked check skips the lock when the snapshot is fresh, and
        // the check inside the lock stops a second waiting thread from reloading again right after
        // the first has finished.
        if (_all == null || force || _lastUpdate.AddSeconds(45) < DateTime.UtcNow)
        {
            lock (_sync)
            {
                if (_all == null || force || _lastUpdate.AddSeconds(45) < DateTime.UtcNow)
                {
                    Dictionary<long, Role> dictionary =
                        _roleRepository.GetAll().ToDictionary((Role x) => x.Id);
                    // Groups view rights by the role they protect. For example, rights (EntityId
                    // 5, PrincipalId 2) and (5, 3) become 5 → [2, 3], meaning roles 2 and 3 may
                    // view role 5.
                    Dictionary<long, List<long>> roleVisibilityDictionary = _roleAccessRightsRepository
                        .GetByRole(dictionary.Keys.ToList(), EntityTypes.Role)
                        .GroupBy(x => x.EntityId).ToDictionary(x => x.Key,
                            x => x.Select(a => a.PrincipalId).ToList());
                    foreach (Role role in dictionary.Values)
                    {
                        long? parentId = role.ParentId;
                        // A parent id that isn't in the snapshot leaves Parent as it came from the
                        // repository.
                        if (parentId.HasValue && dictionary.TryGetValue(parentId.Value, out var value))
                        {
                            role.Parent = value;
                        }

                        role.ViewAccessRoles = new List<RoleShortInfo>(0);
                        if (roleVisibilityDictionary.TryGetValue(
                                role.Id,
                                out List<long> viewerRoleIds))
                        {
                            for (int i = 0; i < viewerRoleIds.Count; i++)
                            {
                                long viewerRoleId = viewerRoleIds[i];
                                // Viewer ids with no matching role in the snapshot are dropped.
                                if (dictionary.TryGetValue(viewerRoleId, out var viewerRole))
                                {
                                    role.ViewAccessRoles.Add(new RoleShortInfo
                                    {
                                        Id = viewerRole.Id,
                                        Name = viewerRole.Name
                                    });
                                }
                            }
                        }
                    }

                    // The timestamp and the new dictionary are set only after every role is
                    // linked, so readers never see a half-built snapshot.
                    _lastUpdate = DateTime.UtcNow;
                    _all = dictionary;
                }
            }
        }
    }

    public ICollection<long> GetUserIds(long roleId)
    {
        return _roleRepository.GetUserIds(roleId);
    }

    public IEnumerable<Role> GetByCustomerId(int customerId, RoleType type)
    {
        // Filters the snapshot in memory; the repository isn't queried.
        return All.Values.ToList().Where(x => x.CustomerId == customerId && x.Type == type).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public Role GetRole(long roleId)
    {
        if (!All.TryGetValue(roleId, out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Lazy iterator: the argument check runs on the first enumeration, not at the call. Ids not in
    /// the snapshot are skipped silently.
    /// </summary>
    public IEnumerable<Role> GetRoles(ICollection<long> roleIds)
    {
        ArgumentNullException.ThrowIfNull(roleIds, nameof(roleIds));
        foreach (long roleId in roleIds)
        {
            if (All.TryGetValue(roleId, out var role))
            {
                yield return role;
            }
        }
    }

    /// <summary>
    /// Returns the cached list unless noCache is set. On a miss it loads the user's roles from the
    /// repository, replaces each with its snapshot instance, adds everything that instance's GetAll
    /// returns, removes duplicates and caches the result. The cache is written even when noCache is
    /// set. Roles the snapshot doesn't know are dropped.
    /// </summary>
    public IEnumerable<Role> GetByUser(User user, bool noCache = false)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        long id = user.Id;
        List<Role> expandedRoles = new List<Role>();
        List<Role> roles = null;
        if (!noCache)
        {
            roles = _rolesCache[id];
        }

        if (roles == null)
        {
            roles = _roleRepository.GetByUser(user);
            foreach (Role assignedRole in roles)
            {
                if (All.TryGetValue(assignedRole.Id, out var value))
                {
                    List<Role> all = value.GetAll();
                    expandedRoles.AddRange(all);
                }
            }

            roles = expandedRoles.Distinct().ToList();
            _rolesCache[id] = roles;
        }

        return roles;
    }

    /// <inheritdoc />
    public Dictionary<long, List<Role>> GetByUsers(ICollection<User> users)
    {
        ArgumentNullException.ThrowIfNull(users, nameof(users));

        Dictionary<long, List<Role>> result = new Dictionary<long, List<Role>>(users.Count);

        // Отделяем пользователей, для которых нужно что-то вычислить (не cache-hit)
        List<User> misses = new List<User>();
        // A user id already in the result is skipped, so a repeated cache hit is not added twice.
        foreach (User user in users)
        {
            if (result.ContainsKey(user.Id))
            {
                continue;
            }

            List<Role> cached = _rolesCache[user.Id];
            if (cached != null)
            {
                result[user.Id] = cached;
            }
            else
            {
                misses.Add(user);
            }
        }

        if (misses.Count == 0)
        {
            return result;
        }

        // Один батч на все misses
        Dictionary<long, Role> all = All;
        // The rest needs two batch queries in total, whatever the number of misses: one for direct
        // role assignments and one for Customer-type roles of all the misses' customers.
        Dictionary<long, List<long>> assignedByUser =
            _roleRepository.GetRoleUserRelations(misses.Select(u => u.Id).ToList())
                .GroupBy(r => r.UserId)
                .ToDictionary(g => g.Key, g => g.Select(r => r.RoleId).ToList());

        List<int> customerIds = misses.Select(u => u.CustomerId).Distinct().ToList();
        Dictionary<int, List<long>> customerRolesByCustomer = _roleRepository
            .GetByCustomer(customerIds, null, RoleType.Customer)
            .Where(x => x.Type == RoleType.Customer && x.CustomerId.HasValue)
            .GroupBy(x => x.CustomerId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToList());

        // A user with no assignments or no customer roles gets null from TryGetValue, and
        // ExpandUserRoles treats null as empty.
        foreach (User user in misses)
        {
            assignedByUser.TryGetValue(user.Id, out List<long> assignedIds);
            customerRolesByCustomer.TryGetValue(user.CustomerId, out List<long> customerAllIds);

            List<Role> computed = ExpandUserRoles(all, assignedIds, customerAllIds);
            _rolesCache[user.Id] = computed;
            result[user.Id] = computed;
        }

        return result;
    }

    /// <summary>
    /// Разворачивает назначенные и клиентские роли пользователя вместе с их иерархией.
    /// </summary>
    /// <remarks>
    /// Если среди ролей есть роль типа <see cref="RoleType.Guest"/>,
    /// роли типа <see cref="RoleType.Customer"/> не добавляются.
    /// </remarks>
    private static List<Role> ExpandUserRoles(
        Dictionary<long, Role> all,
        List<long> assignedIds,
        List<long> customerAllIds)
    {
        // The set merges direct and customer role ids, so an id in both lists is expanded only
        // once.
        HashSet<long> ids = new HashSet<long>();
        if (assignedIds != null)
        {
            ids.UnionWith(assignedIds);
        }

        if (customerAllIds != null)
        {
            ids.UnionWith(customerAllIds);
        }

        // Guest is checked across both lists. For example, assigned [5] where 5 is Guest, plus
        // customer roles [7, 8] of type Customer, gives 5 expanded and 7 and 8 skipped.
        bool hasGuest = ids.Any(id =>
            all.TryGetValue(id, out Role r) && r.Type == RoleType.Guest);

        List<Role> result = new List<Role>();
        foreach (long id in ids)
        {
            if (!all.TryGetValue(id, out Role role))
            {
                continue;
            }

            if (hasGuest && role.Type == RoleType.Customer)
            {
                continue;
            }

            result.AddRange(role.GetAll());
        }

        return result.Distinct().ToList();
    }

    /// <summary>
    /// Unlike GetByUser, nothing is expanded through GetAll and the cache isn't used. It returns
    /// the direct assignments plus all Customer-type roles of the user's customer, read fresh from
    /// the repository and de-duplicated by Id.
    /// </summary>
    public IEnumerable<Role> GetAssignedByUser(User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        
        List<Role> result = new();
        List<RoleUserRelation> roleUserRelations = _roleRepository.GetRoleUserRelations(new List<long> { user.Id }).ToList();
        if (roleUserRelations.FastAny())
        {
            List<long> roleIds = roleUserRelations.Select(x => x.RoleId).Distinct().ToList();
            result.AddRange(_roleRepository.Get(roleIds));
        }
        
        List<Role> customerRoles = _roleRepository.GetByCustomer(new List<int> { user.CustomerId }, null, RoleType.Customer).ToList();
        if (customerRoles.FastAny())
        {
            result.AddRange(customerRoles);
        }
        
        return result.DistinctBy(x => x.Id);
    }

    /// <summary>
    /// With one user this goes through GetByUser, giving the expanded and cached list. With several
    /// users it gives direct assignments plus the customer's Customer-type roles from the
    /// repository, without expansion or caching.
    /// </summary>
    public void FillRolesFroUserUser(ICollection<User> users)
    {
        User[] array = users as User[] ?? users.ToArray();
        if (!array.FastAny())
        {
            return;
        }

        if (array.Count() == 1)
        {
            User user = array.FirstOrDefault();
            user.Roles = GetByUser(user).ToList();
            return;
        }

        List<long> userIds = new List<long>();
        List<int> customerIds = new List<int>();
        foreach (User listedUser in array)
        {
            userIds.Add(listedUser.Id);
            if (!customerIds.Contains(listedUser.CustomerId))
            {
                customerIds.Add(listedUser.CustomerId);
            }
        }

        List<Role> customerRoles = _roleRepository.GetByCustomer(customerIds, null, RoleType.Customer)
            .ToList();
        List<RoleUserRelation> assignedRoleUsers = _roleRepository.GetRoleUserRelations(userIds).ToList();
        Dictionary<long, List<RoleUserRelation>> roleUserDictionary =
            new Dictionary<long, List<RoleUserRelation>>(userIds.Count);
        // Used only as a set of distinct role ids, so that each assigned role is loaded once in
        // the batch Get below.
        Dictionary<long, long> rolesIdDictionary = new Dictionary<long, long>(100);
        if (assignedRoleUsers.FastAny())
        {
            foreach (RoleUserRelation assignedRoleUser in assignedRoleUsers)
            {
                List<RoleUserRelation> userRelations;
                if (roleUserDictionary.TryGetValue(assignedRoleUser.UserId, out var value))
                {
                    userRelations = value;
                }
                else
                {
                    userRelations = new List<RoleUserRelation>();
                    roleUserDictionary.Add(assignedRoleUser.UserId, userRelations);
                }

                userRelations.Add(assignedRoleUser);
                if (!rolesIdDictionary.ContainsKey(assignedRoleUser.RoleId))
                {
                    rolesIdDictionary.Add(assignedRoleUser.RoleId, assignedRoleUser.RoleId);
                }
            }
        }

        List<long> assignedRoleIds = rolesIdDictionary.Keys.ToList();
        Dictionary<long, Role> assignedRoleDictionary =
            _roleRepository.Get(assignedRoleIds).ToDictionary((Role x) => x.Id);
        foreach (User listedUser in array)
        {
            List<Role> roles = new List<Role>();
            List<RoleUserRelation> relations;
            if (roleUserDictionary.TryGetValue(listedUser.Id, out relations))
            {
                foreach (long roleId in relations.Select((RoleUserRelation x) => x.RoleId))
                {
                    if (assignedRoleDictionary.TryGetValue(roleId, out var role))
                    {
                        roles.Add(role);
                    }
                }
            }

            // Customer roles are matched by the user's CustomerId, so users of the same customer
            // share the same Role instances.
            roles.AddRange(customerRoles.Where((Role x) => x.CustomerId == listedUser.CustomerId));
            listedUser.Roles = roles;
        }
    }

    /// <summary>
    /// Counts snapshot roles that pass all three filters. A filter with no items is skipped, and
    /// the name match ignores case.
    /// </summary>
    public int GetCount(ICollection<int> customerIds, string query, ICollection<RoleType> roleTypes)
    {
        List<Role> list = All.Values.ToList();
        if (customerIds.FastAny())
        {
            list = list.Where(x => x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value)).ToList();
        }

        if (!string.IsNullOrEmpty(query))
        {
            list = list.Where((Role x) => x.Name != null && x.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (roleTypes.FastAny())
        {
            list = list.Where(x => roleTypes.Contains(x.Type))
                .ToList();
        }

        return list.Count;
    }

    /// <summary>
    /// Paging runs in the repository, not on the snapshot. When the count is zero the list query is
    /// skipped.
    /// </summary>
    private IEnumerable<Role> GetPaged(GetRolesRequest request, out int count)
    {
        RoleListOptionsExtended options = new RoleListOptionsExtended
        {
            Offset = request.Offset,
            Count = request.Count,
            CustomerIds = request.CustomerIds?.ToList(),
            Types = request.Types?.ToList(),
            Query = request.Query,
            SkipIds = request.SkipIds?.ToList()
        };
        count = _roleRepository.GetCount(options);
        if (count <= 0)
        {
            return new List<Role>(0);
        }

        return _roleRepository.GetList(options);
    }


    /// <summary>
    /// Non-Customer roles get their user counts per role from the repository. A Customer role's
    /// count is its customer's total users, minus the count stored under key 3 when the system-role
    /// counts contain it. For example, 40 users and an entry of 5 under key 3 give 35. Roles
    /// without an entry report 0, and the returned sequence is built lazily from the page list.
    /// </summary>
    public IEnumerable<CounterContainer<Role>> GetPagedWithUsersCount(GetRolesRequest request, out int count)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        var list = GetPaged(request, out count).ToList();
        FillViewAccessRoles(list);
        var customerRoles = list.Where(x => x.Type == RoleType.Customer).ToList();
        var systemRoles = list.Where(x => x.Type != RoleType.Customer).ToList();
        var counterDic = new Dictionary<long, int>();
        if (systemRoles.FastAny())
        {
            counterDic = _roleRepository.GetUsersCountByRole(systemRoles.Select(x => x.Id).ToArray(), request.CustomerIds)
                .ToDictionary(x => x.Entity, y => y.Count);
        }

        if (customerRoles.FastAny())
        {
            var counter = UsersCountByCustomers(customerRoles.Select(x => x.CustomerId.Value).Distinct().ToArray());
            foreach (var customerRole in customerRoles)
            {
                var count1 = counter[customerRole.CustomerId.Value];
                if (counterDic.TryGetValue(3, out var a))
                {
                    count1 -= a;
                }
                
                counterDic.Add(customerRole.Id, count1);
            } 
        }
        
        return list.Select(role =>
            new CounterContainer<Role>
            {
                Entity = role,
                Count = counterDic.TryGetValue(role.Id, out var counters) ? counters : 0
            });
    }

    /// <summary>
    /// Reads rights fresh from the repository for just these roles, but resolves viewer names from
    /// the snapshot; viewer ids unknown to the snapshot are dropped. Any existing ViewAccessRoles
    /// on each role is replaced.
    /// </summary>
    private void FillViewAccessRoles(List<Role> roles)
    {
        if (!roles.FastAny())
        {
            return;
        }

        Dictionary<long, List<long>> roleVisibilityDictionary = _roleAccessRightsRepository
            .GetByEntityIds(EntityTypes.Role, roles.Select(x => x.Id).ToList())
            .GroupBy(x => x.EntityId).ToDictionary(x => x.Key,
                x => x.Select(y => y.PrincipalId).Distinct().ToList());
        foreach (Role role in roles)
        {
            role.ViewAccessRoles = new List<RoleShortInfo>(0);
            if (roleVisibilityDictionary.TryGetValue(
                    role.Id,
                    out List<long> viewerRoleIds))
            {
                foreach (long viewerRoleId in viewerRoleIds)
                {
                    if (All.TryGetValue(viewerRoleId, out var viewerRole))
                    {
                        role.ViewAccessRoles.Add(new RoleShortInfo
                        {
                            Id = viewerRole.Id,
                            Name = viewerRole.Name
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cached counts are used where present, and all misses are fetched in one repository call. A
    /// customer the repository returns no row for is cached and reported with count 0.
    /// </summary>
    private Dictionary<int, int> UsersCountByCustomers(ICollection<int> customerIds)
    {
        Dictionary<int, int> result = new Dictionary<int, int>(customerIds.Count);
        List<int> misses = new List<int>();
        foreach (int customerId in customerIds)
        {
            string key = GetKey(customerId);
            if (_customerUsersCountCache.IsExists(key))
            {
                result[customerId] = _customerUsersCountCache[key].Count;
            }
            else
            {
                misses.Add(customerId);
            }
        }

        if (misses.Count == 0)
        {
            return result;
        }

        Dictionary<int, int> counts = _customerRepository.UsersCount(misses).ToDictionary(
            (CounterContainer<int> x) => x.Entity,
            (CounterContainer<int> y) => y.Count);
        foreach (int customerId in misses)
        {
            counts.TryGetValue(customerId, out var usersCount);
            _customerUsersCountCache.SetValue(GetKey(customerId), new CounterContainer
            {
                Count = usersCount,
            });
            result[customerId] = usersCount;
        }

        return result;
    }

    public IEnumerable<CounterContainer<RoleType>> GetRoleTypes(ICollection<int> customerIds)
    {
        return _roleRepository.GetRoleTypesWithUsersCount(customerIds);
    }

    /// <summary>
    /// ids is the full target set of roles. For example, with current roles {1, 2} and ids {2, 3},
    /// role 1 is removed and role 3 is added. Current roles come from GetByUser, so they include
    /// the expanded roles, not just direct assignments. Throws NoRights before any change when the
    /// executer has no access to the user's customer.
    /// </summary>
    public IEnumerable<Role> UpdateRoles(ICollection<long> ids, User user, User executer)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        ArgumentNullException.ThrowIfNull(executer, nameof(executer));
        if (!_customerScopeAccessService.HasAccess(executer, user.CustomerId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006,
                "NoRights");
        }

        List<long> currentRoles = GetByUser(user)
            ?.Select(x => x.Id)
            .ToList() ?? new List<long>(0);
        List<long> customerRolesDelete = currentRoles
            .Where(x => !ids.Contains(x))
            .ToList();
        List<long> assignRoleIds = ids
            .Where(x => !currentRoles.Contains(x))
            .ToList();
        // Customer-type and unknown ids are never added directly; users get those roles through
        // their customer.
        assignRoleIds = assignRoleIds
            .Select(GetRole)
            .Where(x => x != null && x.Type != RoleType.Customer)
            .Select(x => x.Id)
            .ToList();
        // An executer who isn't a super admin can neither grant nor remove SuperAdmin roles.
        if (!executer.IsSuperAdmin())
        {
            customerRolesDelete = customerRolesDelete
                .Select(GetRole)
                .Where(x => x != null && x.Type != RoleType.SuperAdmin)
                .Select(x => x.Id)
                .ToList();
            assignRoleIds = assignRoleIds
                .Select(GetRole)
                .Where(x => x != null && x.Type != RoleType.SuperAdmin)
                .Select(x => x.Id)
                .ToList();
        }

        assignRoleIds = FilterAssignableRoles(assignRoleIds, user, executer);

        // A user editing their own roles can't remove their own Admin or SuperAdmin roles.
        if (user.Id == executer.Id)
        {
            customerRolesDelete = customerRolesDelete
                .Select(GetRole)
                .Where(x => x != null && x.Type != RoleType.SuperAdmin && x.Type != RoleType.Admin)
                .Select(x => x.Id)
                .ToList();
        }

        // Each removal and each addition is written and announced on its own. A failure partway
        // leaves the earlier changes written, with the cache not yet reset.
        foreach (long item in customerRolesDelete)
        {
            _roleRepository.DeleteUserRole(user.Id, item);
            _bus.Publish(new RoleBellNotificationMessage
            {
                ActionType = ActionType.Delete,
                ActionUser = executer,
                UserId = user.Id,
                RoleId = item
            });
        }

        foreach (long item2 in assignRoleIds)
        {
            _roleRepository.AddUserRole(user.Id, item2);
            _bus.Publish(new RoleBellNotificationMessage
            {
                ActionType = ActionType.Add,
                ActionUser = executer,
                UserId = user.Id,
                RoleId = item2
            });
        }

        // The cached entry is cleared first, so the GetByUser call that follows rebuilds it from
        // the repository.
        ResetUserCache(user.Id);
        user.Roles = GetByUser(user).ToList();
        _exportUserOtherSystemService.SendUsers(new List<User> { user });
        return user.Roles;
    }

    /// <summary>
    /// Super admins and executers with global access keep the whole list. Someone editing
    /// themselves without admin rights on their own customer gets nothing. Otherwise a role is kept
    /// only if it belongs to a customer the executer can access and its permission role doesn't
    /// carry the SuperAdmin flag; roles without a CustomerId are dropped.
    /// </summary>
    private List<long> FilterAssignableRoles(List<long> roleIds, User user, User executer)
    {
        if (roleIds.Count == 0 || executer.IsSuperAdmin() || _customerScopeAccessService.HasGlobalAccess(executer))
        {
            return roleIds;
        }

        if (user.Id == executer.Id && !_adminService.IsAdmin(executer, executer.CustomerId))
        {
            return new List<long>(0);
        }

        var roles = roleIds.Select(GetRole).Where(x => x != null).ToList();
        var permissionRoleIds = roles
            .Where(x => x.PermissionRoleId.HasValue)
            .Select(x => x.PermissionRoleId!.Value)
            .Distinct()
            .ToList();
        // Tests the flag bit rather than equality, so a permission role whose type combines
        // SuperAdmin with other flags is excluded as well.
        HashSet<long> superAdminPermissionRoleIds = permissionRoleIds.Count == 0
            ? new HashSet<long>()
            : _permissionRoleRepository.GetByIds(permissionRoleIds)
                .Where(x => (x.Type & PermissionRoleType.SuperAdmin) == PermissionRoleType.SuperAdmin)
                .Select(x => x.Id)
                .ToHashSet();

        return roles
            .Where(x => x.CustomerId.HasValue && _customerScopeAccessService.HasAccess(executer, x.CustomerId.Value))
            .Where(x => !x.PermissionRoleId.HasValue || !superAdminPermissionRoleIds.Contains(x.PermissionRoleId.Value))
            .Select(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// roleIds maps a user id to the roles requested for that user; users missing from the map get
    /// none. Every access check runs before anything is written, so one failing user stops the
    /// whole batch with no writes. The roles kept are stored in each user's Roles.
    /// </summary>
    public void AssignRolesToNewUsers(
        IReadOnlyCollection<User> users,
        IReadOnlyDictionary<long, IReadOnlyCollection<long>> roleIds,
        User executer)
    {
        ArgumentNullException.ThrowIfNull(users, nameof(users));
        ArgumentNullException.ThrowIfNull(roleIds, nameof(roleIds));
        ArgumentNullException.ThrowIfNull(executer, nameof(executer));

        if (users.Count == 0)
        {
            return;
        }

        // Parallel lists of (user, role) pairs for the batch insert. For example, user 10 with
        // requested roles [4, 4, 6] gives the pairs (10, 4) and (10, 6).
        List<long> userIds = new List<long>();
        List<long> assignedRoleIds = new List<long>();
        foreach (User user in users)
        {
            if (!_customerScopeAccessService.HasAccess(executer, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            }

            List<Role> roles = (roleIds.GetValueOrDefault(user.Id) ?? Array.Empty<long>())
                .Distinct()
                .Select(GetRole)
                .Where(role => role != null && role.Type != RoleType.Customer)
                .Where(role => executer.IsSuperAdmin() || role.Type != RoleType.SuperAdmin)
                .ToList();
            HashSet<long> assignableIds = FilterAssignableRoles(roles.Select(x => x.Id).ToList(), user, executer).ToHashSet();
            roles = roles.Where(x => assignableIds.Contains(x.Id)).ToList();
            user.Roles = roles;
            foreach (Role role in roles)
            {
                userIds.Add(user.Id);
                assignedRoleIds.Add(role.Id);
            }
        }

        _roleRepository.AddUserRoles(userIds, assignedRoleIds);
        // Relies on user.Roles being set in the loop above, so only the roles actually inserted
        // are announced.
        foreach (User user in users)
        {
            ResetUserCache(user.Id);
            foreach (Role role in user.Roles)
            {
                _bus.Publish(new RoleBellNotificationMessage
                {
                    ActionType = ActionType.Add,
                    ActionUser = executer,
                    UserId = user.Id,
                    RoleId = role.Id
                });
            }
        }

        _exportUserOtherSystemService.SendUsers(users.ToList());
    }


    /// <summary>
    /// Counts snapshot roles per customer; customers with no roles don't appear in the result.
    /// </summary>
    public IEnumerable<CounterContainer<int>> GetCountByCustomers(ICollection<int> customerIds)
    {
        return from x in All.Values.ToList().Where((Role x) =>
                x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value))
            group x by x.CustomerId.Value
            into x
            select new CounterContainer<int>
            {
                Count = x.Count(),
                Entity = x.Key
            };
    }

    /// <summary>
    /// Groups snapshot roles by type; when customerIds has no items, roles of every customer, and
    /// those with no customer, are counted.
    /// </summary>
    public IEnumerable<CounterContainer<RoleType>> GetCountByRoleType(ICollection<int> customerIds)
    {
        List<Role> list = All.Values.ToList();
        if (customerIds.FastAny())
        {
            list = list.Where(x => x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value)).ToList();
        }

        return from x in list group x by x.Type
            into x
            select new CounterContainer<RoleType>
            {
                Count = x.Count(),
                Entity = x.Key
            };
    }

    /// <summary>
    /// Only direct children, not grandchildren. The query runs lazily over a copy of the snapshot
    /// taken at the call.
    /// </summary>
    public IEnumerable<Role> GetChildren(long id)
    {
        return from x in All.Values.ToList()
            where x.ParentId.HasValue && x.ParentId.Value == id
            select x;
    }

    /// <summary>
    /// Rights are removed and the snapshot is rebuilt before federation is notified, so receivers
    /// see the final state. User role caches are cleared as well.
    /// </summary>
    public void Delete(long id)
    {
        _roleRepository.Delete(new[] { id });
        _roleAccessRightsRepository.Delete(EntityTypes.Role, new[] { id });
        Init(true);
        ResetRoleAssignmentCaches();
        _federationChangeNotifier.RoleDeleted(id);
    }

    /// <summary>
    /// A null role is ignored without error. Validate runs inside UpdateInternal, so invalid input
    /// throws before anything is written.
    /// </summary>
    public void Update(Role role)
    {
        if (role == null)
        {
            return;
        }

        UpdateInternal(role);
        Init(true);
        ResetRoleAssignmentCaches();
        _federationChangeNotifier.RoleUpdated(role.Id);
    }

    /// <summary>
    /// Only the repository delete, snapshot rebuild and cache clearing run here; no federation
    /// notification is sent.
    /// </summary>
    public void DeleteByCustomer(int customerId)
    {
        _roleRepository.DeleteByCustomer(customerId);
        Init(true);
        ResetRoleAssignmentCaches();
    }

    private void UpdateInternal(Role role)
    {
        Validate(role);
        _roleRepository.Update(role);
        UpdateViewAccess(role);
    }

    /// <summary>
    /// Brings stored view rights in line with ViewAccessRoles, plus the role itself when
    /// IsSelfViewAccess is set. For example, old {2, 3} and new {3, 4} for role 9 with self access
    /// gives the target {3, 4, 9}: 2 is removed, and 4 and 9 are added. A null ViewAccessRoles
    /// counts as empty, which removes every right except self access.
    /// </summary>
    private void UpdateViewAccess(Role role)
    {
        HashSet<long> oldIds = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Role, role.Id)
            .Select(x => x.PrincipalId)
            .ToHashSet();
        HashSet<long> newIds = role.ViewAccessRoles?.Select(x => x.Id).ToHashSet() ?? new HashSet<long>();
        if (role.IsSelfViewAccess)
        {
            newIds.Add(role.Id);
        }

        List<long> idsToRemove = oldIds.Where(x => !newIds.Contains(x)).ToList();
        List<RoleAccessRight> newAccessRights = newIds
            .Where(x => !oldIds.Contains(x))
            .Select(x => new RoleAccessRight
            {
                EntityId = role.Id,
                EntityType = (int)EntityTypes.Role,
                PrincipalId = x,
                Type = AccessType.View,
                OwnerId = role.Id
            })
            .ToList();

        if (idsToRemove.FastAny())
        {
            _roleAccessRightsRepository.Delete(EntityTypes.Role, role.Id, idsToRemove);
        }

        if (newAccessRights.FastAny())
        {
            _roleAccessRightsRepository.Save(newAccessRights);
        }
    }

    /// <summary>
    /// Whitespace-only or punctuation-only names return false.
    /// </summary>
    public static bool HasLetterOrDigit(string name)
    {
        return !string.IsNullOrEmpty(name) && name.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Besides throwing on a bad name, this changes the role: ViewAccessRoles entries that neither
    /// the snapshot nor the repository knows are removed silently. The repository is queried only
    /// for ids missing from the snapshot.
    /// </summary>
    private void Validate(Role role)
    {
        if (role == null)
        {
            throw new ArgumentNullException("role can not be null");
        }

        if (string.IsNullOrWhiteSpace(role.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "role.Name can not be empty");
        }

        if (!HasLetterOrDigit(role.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 56006, "InvalidRoleName");
        }

        if (role.ViewAccessRoles.FastAny())
        {
            List<long> newRoleIds = role.ViewAccessRoles.Select(x => x.Id).Where(x => !All.ContainsKey(x)).ToList();
            HashSet<long> existingIds = newRoleIds.FastAny()
                ? _roleRepository.Get(newRoleIds).Select(x => x.Id).ToHashSet()
                : new HashSet<long>();
            role.ViewAccessRoles = role.ViewAccessRoles
                .Where(x => All.ContainsKey(x.Id) || existingIds.Contains(x.Id)).ToList();
        }
    }

    /// <summary>
    /// Validation runs before the save, the snapshot is rebuilt before federation is told, and the
    /// returned entity's Id is the one announced.
    /// </summary>
    public Role Add(Role role)
    {
        Validate(role);
        Role result = AddInternal(role);
        Init(true);
        _federationChangeNotifier.RoleSaved(result.Id);
        return result;
    }

    /// <summary>
    /// Fills in a system permission role if one is needed, saves the role, then stores its view
    /// rights in one batch; no rights are stored when there are none to add.
    /// </summary>
    private Role AddInternal(Role role)
    {
        AssignSystemPermissionRole(role);

        Role result = _roleRepository.Save(role);

        List<RoleAccessRight> newAccessRights = new List<RoleAccessRight>(0);
        if (role.ViewAccessRoles.FastAny())
        {
            newAccessRights.AddRange(role.ViewAccessRoles.Select(x => new RoleAccessRight
            {
                EntityId = role.Id,
                EntityType = (int)EntityTypes.Role,
                PrincipalId = x.Id,
                Type = AccessType.View,
                OwnerId = role.Id
            }).ToList());
        }

        if (role.IsSelfViewAccess)
        {
            newAccessRights.Add(new RoleAccessRight
            {
                EntityId = role.Id,
                EntityType = (int)EntityTypes.Role,
                PrincipalId = role.Id,
                Type = AccessType.View,
                OwnerId = role.Id
            });
        }

        if (newAccessRights.FastAny())
        {
            _roleAccessRightsRepository.Save(newAccessRights);
        }

        return result;
    }

    /// <summary>
    /// Maps Admin, SuperAdmin and Customer role types to the matching System permission-role flags.
    /// Other types, or a role that already has a permission role, are left as they are. Throws when
    /// no permission role has exactly the mapped type.
    /// </summary>
    private void AssignSystemPermissionRole(Role role)
    {
        if (role.PermissionRoleId.HasValue)
        {
            return;
        }

        var permissionRoleType = role.Type switch
        {
            RoleType.Admin => PermissionRoleType.System | PermissionRoleType.Admin,
            RoleType.SuperAdmin => PermissionRoleType.System | PermissionRoleType.SuperAdmin,
            RoleType.Customer => PermissionRoleType.System | PermissionRoleType.Customer,
            _ => PermissionRoleType.Unknown
        };

        if (permissionRoleType == PermissionRoleType.Unknown)
        {
            return;
        }

        role.PermissionRoleId = _permissionRoleRepository.GetList()
            .FirstOrDefault(x => x.Type == permissionRoleType)
            ?.Id;

        if (!role.PermissionRoleId.HasValue)
        {
            throw new InvalidOperationException($"Не найдена системная permission-role типа {permissionRoleType}.");
        }
    }

    /// <summary>
    /// Goes straight to the repository, not the snapshot.
    /// </summary>
    public IEnumerable<Role> GetByCustomer(ICollection<int> customerIds, string query = null)
    {
        return _roleRepository.GetByCustomer(customerIds, query);
    }

    /// <summary>
    /// Case-insensitive name search over the snapshot; an empty query returns every role. The list
    /// is a copy, but its Role objects are the shared snapshot instances.
    /// </summary>
    public IEnumerable<Role> SearchAll(string query)
    {
        IEnumerable<Role> source = All.Values;
        if (!string.IsNullOrEmpty(query))
        {
            source = source.Where(x => x.Name != null && x.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        return source.ToList();
    }

    /// <summary>
    /// Items go to AddInternal without Validate, and no federation notification is sent. The
    /// snapshot is rebuilt once after the whole batch.
    /// </summary>
    public IEnumerable<Role> Add(ICollection<Role> role)
    {
        ArgumentNullException.ThrowIfNull(role, nameof(role));
        List<Role> list = new List<Role>(role.Count);
        foreach (Role item in role)
        {
            list.Add(AddInternal(item));
        }

        Init(true);
        return list;
    }

    /// <summary>
    /// Each role is validated and written in turn. If one throws, the earlier ones stay written,
    /// and the snapshot rebuild and cache clearing don't run.
    /// </summary>
    public void Update(ICollection<Role> roles)
    {
        ArgumentNullException.ThrowIfNull(roles, nameof(roles));
        foreach (Role role in roles)
        {
            UpdateInternal(role);
        }

        Init(true);
        ResetRoleAssignmentCaches();
    }


    /// <summary>
    /// Setting null rather than removing the entry works because GetByUser treats a null entry as a
    /// miss.
    /// </summary>
    public void ResetUserCache(long userId)
    {
        _rolesCache.SetValue(userId, null);
        _cacheUser.SetValue(userId, null);
    }

    private void ResetRoleAssignmentCaches()
    {
        _rolesCache.Clear();
        _cacheUser.Clear();
    }

    /// <summary>
    /// Swaps the user's Customer-type roles for those of the new customer: the Customer roles in
    /// user.Roles are removed, and the new customer's Customer roles are taken from the snapshot.
    /// Only the roles cache entry is cleared; the user cache is left as it is.
    /// </summary>
    public void ChangeUserCustomerRoles(User user, int customerId)
    {
        ArgumentNullException.ThrowIfNull(user);
        List<Role> rolesToDelete = [.. user.Roles.Where(x => x.Type == RoleType.Customer)];
        if (rolesToDelete.FastAny())
        {
            _roleRepository.DeleteUserRole(user.Id, [.. rolesToDelete.Select(x => x.Id)]);
        }

        List<Role> rolesToAdd = [.. All.Values.Where(x => x.CustomerId == customerId && x.Type == RoleType.Customer)];
        if (rolesToAdd.FastAny())
        {
            _roleRepository.AddUserRole(user.Id, [.. rolesToAdd.Select(x => x.Id)]);
        }

        _rolesCache.SetValue(user.Id, null);
    }
}
