/*
 * Manages customers (tenants) that form a parent/child tree: creating, updating and deleting them,
 * querying and paging the tree, and deciding which customers and roles a user may reach. Most
 * reads go through _customerTreeService, which serves cached customers and subtree id lists, while
 * writes go to _customerRepository and are followed by InvalidateCache(true). Add, Update and
 * Delete then send the changed customer to _exportUserOtherSystemService with a status and report
 * it to _federationChangeNotifier. Access checks rest on SuccessCustomers, which turns a user's
 * Administrator roles into the ids of the subtrees under those customers, and on
 * _adminService.IsAdmin.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserQuotas;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Customers;

public sealed class CustomersService : ICustomersService
{
    /// <summary>
    /// AuditCustomers returns this value as the only element when a user may audit no customer, so
    /// that result differs from the empty list it gives super administrators.
    /// </summary>
    private const int NoCustomerId = -1;

    private readonly ICustomerRepository _customerRepository;

    private readonly IAdminService _adminService;

    private readonly IEmailServerRepository _emailServerRepository;

    private readonly ICustomerSettingsService _customerSettingsService;

    private readonly IMessageSettingsService _messageSettingsService;

    private readonly IExportUserOtherSystemService _exportUserOtherSystemService;

    private readonly ICustomerTreeService _customerTreeService;

    private readonly ISecuritySettings _securitySettings;

    private readonly IUserQuotaService _userQuotaService;

    private readonly IRoleService _roleService;

    private readonly IUserRepository _userRepository;

    /// <summary>
    /// Per-customer user counts, keyed by GetKey and filled from the repository by
    /// UserCountByCustomer on a miss.
    /// </summary>
    private readonly ICache<string, CounterContainer> _customerUsersCountCache;
    private readonly ILogger _logger;

    private readonly IModuleAccessService _moduleAccessService;

    private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;

    private readonly IFederationChangeNotifier _federationChangeNotifier;

    public CustomersService(
        ICustomerRepository customerRepository,
        IAdminService adminService,
        IEmailServerRepository emailServerRepository,
        ISecuritySettings securitySettings,
        ICache<string, CounterContainer> customerUsersCountCache,
        IRoleService roleService,
        IUserRepository userRepository,
        IUserQuotaService userQuotaService,
        IMessageSettingsService messageSettingsService,
        IExportUserOtherSystemService exportUserOtherSystemService,
        ILoggerFactory loggerFactory,
        ICustomerTreeService customerTreeService,
        IModuleAccessService moduleAccessService,
        ICustomerSettingsService customerSettingsService,
        IRoleAccessRightsRepository roleAccessRightsRepository,
        IFederationChangeNotifier federationChangeNotifier)
    {
        _customerRepository = customerRepository;
        _adminService = adminService;
        _emailServerRepository = emailServerRepository;
        _securitySettings = securitySettings;
        _customerUsersCountCache = customerUsersCountCache;
        _roleService = roleService;
        _userRepository = userRepository;
        _userQuotaService = userQuotaService;
        _messageSettingsService = messageSettingsService;
        _exportUserOtherSystemService = exportUserOtherSystemService;
        _customerTreeService = customerTreeService;
        _logger = loggerFactory.CreateLogger<CustomersService>();
        _moduleAccessService = moduleAccessService;
        _customerSettingsService = customerSettingsService;
        _roleAccessRightsRepository = roleAccessRightsRepository;
        _federationChangeNotifier = federationChangeNotifier;
    }

    /// <summary>
    /// Builds the user-count cache key; for example, customer 42 gives "42_customer_users".
    /// </summary>
    private static string GetKey(int x)
    {
        return $"{x}_customer_users";
    }

    /// <summary>
    /// Добавление тенанта
    /// </summary>
    public CustomerInfoModel AddNew(CustomerInfoModel customer, User currentUser, bool isPack = true)
    {
        // A null model is rejected with BadRequest before any mapping.
        if (customer == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest);
        }

        // A customer may not name itself as its own parent; only this direct self-reference is
        // checked here.
        if (customer.Parent is not null && customer.Parent.Id == customer.Id)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Incorrect parent");
        }

        // The owner comes from the calling user and becomes null when there is none, replacing any
        // OwnerId the model carried.
        customer.OwnerId = currentUser?.Id;
        var newCustomer = customer.MapCustomer();
        // Add stores the customer and seeds its roles, quota, email server, settings and module
        // access; the new customer is then reported with zero users, without querying counts.
        var result = Add(newCustomer, isPack);

        return result.MapCustomerInfoModel(usersCount: 0);
    }

    public List<EmailServer> GetServer(int customerId)
    {
        var servers = _emailServerRepository.GetServer(customerId);

        // When the customer has no email servers yet, InitEmailServer copies the default server to
        // it.
        if (!servers.FastAny())
        {
            InitEmailServer(customerId);
        }

        // Only entries with a non-blank Json payload are returned.
        return servers.Where(x => !string.IsNullOrWhiteSpace(x.Json)).ToList();
    }

    public List<int> GetAvailableCustomers(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        return GetAvailableCustomers(user.CustomerId);
    }

    /// <summary>
    /// Resolves the topmost ancestor through GetRootCustomer and returns every id in that root's
    /// tree, so the user sees its whole tenant hierarchy, not only the part below its own customer;
    /// an unresolved root yields an empty list.
    /// </summary>
    private List<int> GetAvailableCustomers(int customerId)
    {
        var root = GetRootCustomer(customerId);
        if (root != null)
        {
            return _customerTreeService.GetCustomersTree(root.Id);
        }

        return new List<int>(0);
    }

    /// <summary>
    /// Lists roles of the customers in the user's tree, optionally narrowed to requested customers
    /// and filtered by role access rights when that feature is on, then pages them and can move one
    /// selected role to the top.
    /// </summary>
    public List<Role> GetAvailableRoles(User user, GetAvailableRolesRequest request)
    {
        ArgumentNullException.ThrowIfNull(user);

        // A null request behaves like a default request.
        if (request == null)
        {
            request = new GetAvailableRolesRequest();
        }

        List<int> skip = null;
        var getAvailableCustomers = GetAvailableCustomers(user);
        // If the user has no reachable customers or carries no roles, the result is empty.
        if (!getAvailableCustomers.FastAny() || !user.Roles.FastAny())
        {
            return new List<Role>(0);
        }

        if (request.CustomerIds != null)
        {
            // Requested ids are kept only when they are positive and inside the user's tree; for
            // example, requested [3, -1, 3, 9] against available [1, 3, 5] leaves [3].
            skip = request.CustomerIds
                .Where(x => x > 0)
                .Distinct()
                .Where(getAvailableCustomers.Contains)
                .ToList();
            if (!skip.FastAny())
            {
                // When no requested id survives, the filter is dropped and all available customers
                // are used instead of returning nothing.
                skip = null;
            }
        }

        var customerIds = skip ?? getAvailableCustomers;
        if (!customerIds.FastAny())
        {
            return new List<Role>(0);
        }

        var result = _roleService.GetByCustomer(customerIds, request.Like).ToList();
        // With role access rights on, a role stays only if its access-rights entries list at least
        // one of the user's role ids as a principal, and roles with no entry are dropped; for
        // example, role 7 with principals [2, 4] stays for a user who holds role 4.
        if (MessageSettingsHelper.IsEnableRoleAccessRights(_messageSettingsService))
        {
            var roleIds = user.Roles.Select(x => x.Id).ToList();
            var roleAccessRights = _roleAccessRightsRepository
                .GetByRole(roleIds, Storage.Server.Contracts.EntityTypes.Role)
                .GroupBy(x => x.EntityId).ToDictionary(x => x.Key, y => y.Select(x => x.PrincipalId).ToList());
            var checkedResult = new List<Role>();
            foreach (var role in result)
            {
                if (roleAccessRights.TryGetValue(role.Id, out var cardRoleIds))
                {
                    if (cardRoleIds.Join(roleIds, x => x, y => y, (x, y) => x).Any())
                    {
                        checkedResult.Add(role);
                    }
                }
            }
            result = checkedResult;
        }

        //offset
        var offset = Math.Max(request.Offset, 0);
        // A negative offset clamps to 0, and a null or non-positive Count returns everything after
        // the offset.
        if (request.Count is > 0)
        {
            result = result.Skip(offset).Take(request.Count.Value).ToList();
        }
        else
        {
            result = result.Skip(offset).ToList();
        }

        // The selected role moves to the front only when it is on the current page; index 0 is
        // already first and -1 means it is absent, so both cases are left alone.
        if (request.SelectedRoleId.HasValue)
        {
            var index = result.FindIndex(x => x.Id == request.SelectedRoleId.Value);
            if (index > 0)
            {
                var selectedRole = result[index];
                result.RemoveAt(index);
                result.Insert(0, selectedRole);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns one page of the whole tree that contains customerId, sorted by Title; totalCount is
    /// the number of matches before paging.
    /// </summary>
    public IEnumerable<Customer> GetAllTree(int customerId, int count, int offset, string query, out int totalCount)
    {
        var current = GetById(customerId);
        if (current == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51015, "CustomerIsNotExists");
        }

        // GetParent climbs to the topmost ancestor and stops at a customer flagged IsRoot or at
        // one without a parent.
        var root = GetParent(current);
        if (root == null || !_customerTreeService.TryGetTreeValue(root.Id, out var ids))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51013, "Not found root customer");
        }

        var result = new List<Customer>();
        // Tree ids that are missing from the cache are skipped.
        foreach (var id in ids)
        {
            if (_customerTreeService.TryGetValue(id, out var value))
            {
                result.Add(value);
            }
        }

        // The match ignores case, and because && binds before ||, a customer matches when its
        // non-blank Company contains the query or when its Title does; for example, query "ac"
        // matches Title "Acme" even with a blank Company.
        if (!string.IsNullOrEmpty(query))
        {
            query = query.ToUpperInvariant();
            result = result
                .Where(x => !string.IsNullOrWhiteSpace(x.Company) && x.Company.ToUpperInvariant().Contains(query) ||
                            x.Title.ToUpperInvariant().Contains(query)).ToList();
        }

        totalCount = result.Count;
        return result.OrderBy(x => x.Title).Skip(offset).Take(count);
    }

    /// <summary>
    /// Recursive; each step reads the parent through GetById, which can fall back to the
    /// repository.
    /// </summary>
    private Customer GetParent(Customer parent)
    {
        if (parent.IsRoot || !parent.ParentId.HasValue)
        {
            return parent;
        }

        parent = GetById(parent.ParentId.Value);
        return GetParent(parent);
    }

    /// <summary>
    /// Pages over all cached customers; a cached forceCustomerId is moved to the head of the list,
    /// so it lands on the first page unless a later filter removes it.
    /// </summary>
    public IEnumerable<Customer> GetByFilters(ICollection<int> customerIds, int count, int offset, string query,
        int? forceCustomerId)
    {
        var all = _customerTreeService.GetAll();
        if (forceCustomerId.HasValue)
        {
            all = all.Where(x => x.Id != forceCustomerId.Value).ToList();
            if (_customerTreeService.TryGetValue(forceCustomerId.Value, out var forcedNode))
            {
                all.Insert(0, forcedNode);
            }
        }

        // An empty id collection applies no id filter.
        if (customerIds.FastAny())
        {
            all = all.Where(x => customerIds.Contains(x.Id)).ToList();
        }

        if (!string.IsNullOrEmpty(query))
        {
            query = query.ToUpperInvariant();
            all = all
                .Where(x => !string.IsNullOrWhiteSpace(x.Company) && x.Company.ToUpperInvariant().Contains(query) ||
                            x.Title.ToUpperInvariant().Contains(query)).ToList();
        }

        // Paging keeps the cache order; unlike GetAllTree, nothing is sorted here.
        return all
            .Skip(offset)
            .Take(count);
    }

    /// <summary>
    /// Applies the same id and query filters as the first GetByFilters overload, without the forced
    /// customer or paging, so it gives the matching total.
    /// </summary>
    public int GetCount(ICollection<int> customerIds, string query)
    {
        var all = _customerTreeService.GetAll();

        if (customerIds.FastAny())
        {
            all = all.Where(x => customerIds.Contains(x.Id)).ToList();
        }

        if (!string.IsNullOrEmpty(query))
        {
            query = query.ToUpperInvariant();
            all = all
                .Where(x => !string.IsNullOrWhiteSpace(x.Company) && x.Company.ToUpperInvariant().Contains(query) ||
                            x.Title.ToUpperInvariant().Contains(query)).ToList();
        }

        return all.Count;
    }

    /// <summary>
    /// Reads the cache first; on a miss the repository is read, and when it finds the customer the
    /// tree cache is invalidated with true before the repository copy is returned; the result is
    /// null when neither source has the customer.
    /// </summary>
    public Customer GetById(int id)
    {
        if (_customerTreeService.TryGetValue(id, out var customer))
        {
            return customer;
        }

        customer = _customerRepository.GetById(id);
        if (customer is not null)
        {
            _customerTreeService.InvalidateCache(true);
            return customer;
        }

        return null;
    }

    public List<Customer> GetAll()
    {
        return _customerTreeService.GetAll();
    }

    public Customer GetByAlias(string alias)
    {
        return _customerRepository.GetByAlias(alias);
    }

    public List<Customer> GetByName(string name, long? parentId)
    {
        return _customerRepository.GetByName(name, parentId);
    }

    /// <summary>
    /// InvalidateCache(false) runs before the subtree is read; each id in customerId's tree is
    /// passed to GetRoot and the non-null results are collected in tree order, and the list is
    /// empty when customerId has no tree entry.
    /// </summary>
    public List<Customer> GetAllChildren(int customerId)
    {
        _customerTreeService.InvalidateCache(false);
        var result = new List<Customer>();
        if (_customerTreeService.TryGetTreeValue(customerId, out var ids))
        {
            foreach (var id in ids)
            {
                var parent = _customerTreeService.GetRoot(id);
                if (parent != null)
                {
                    result.Add(parent);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The order matters: the repository insert supplies the Id used by the later steps, roles must
    /// exist before AddDefaultModules reads them back, and the copied email server feeds the SMTP
    /// part of InitSettings.
    /// </summary>
    public Customer Add(Customer customer, bool isPack = true)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var newCustomer = _customerRepository.Add(customer);
        _roleService.Add(GetDefaultRoles(newCustomer));
        _userQuotaService.Add(GetDefaultUserQuota(newCustomer.Id));
        var defaultEmailServer = InitEmailServer(customer.Id);
        InitSettings(newCustomer, isPack, defaultEmailServer);
        AddDefaultModules(newCustomer.Id, isPack);
        // The cache is invalidated before the export and federation calls, and the returned object
        // carries Status New.
        _customerTreeService.InvalidateCache(true);
        newCustomer.Status = CustomerStatus.New;
        _exportUserOtherSystemService.SendCustomers(new[] { newCustomer });
        _federationChangeNotifier.CustomerSaved(newCustomer.Id);
        return newCustomer;
    }

    /// <summary>
    /// Reads back the roles that Add just created for this customer and grants module access to
    /// them by role type.
    /// </summary>
    private void AddDefaultModules(int customerId, bool isPack)
    {
        var roles = _roleService.GetByCustomer(new List<int> { customerId }).ToList();
        // Payments is granted only in non-pack mode, and then only to Administrator roles.
        if (!isPack)
        {
            var adminRoleIds =
                roles.Where(x => x.Type == RoleType.Administrator).Select(x => x.Id).ToList();
            _moduleAccessService.AddRolesAccess(Modules.Payments, adminRoleIds, null);
        }

        var allRoleIds = roles.Where(x => x.Type == RoleType.Default).Select(x => x.Id).ToList();
        //Настроить доступ на все модули
        var defaultModules =
            new List<Modules>()
            {
                Modules.Disk,
                Modules.Calendar,
                Modules.Mail,
                Modules.Projects,
                Modules.Contacts,
                Modules.Team
            };

        // Channels is added to the list only when projects are enabled in the message settings.
        if (MessageSettingsHelper.IsEnableProjects(_messageSettingsService))
        {
            defaultModules.Add(Modules.Channels);
        }

        // Only Default roles receive this module list.
        _moduleAccessService.AddRolesAccess(defaultModules, allRoleIds, null);
    }

    /// <summary>
    /// Uses the server stored under customer id 0 as a template: its Id is reset to 0 and its
    /// CustomerId set before saving, and the template object is returned, or null when no template
    /// exists.
    /// </summary>
    private EmailServer InitEmailServer(int customerId)
    {
        var defaultEmailServer = _emailServerRepository.GetServer(0).FirstOrDefault();
        if (defaultEmailServer != null)
        {
            defaultEmailServer.Id = 0;
            defaultEmailServer.CustomerId = customerId;
            _emailServerRepository.Save(defaultEmailServer);
        }

        return defaultEmailServer;
    }

    /// <summary>
    /// Settings start from the pack or SaaS defaults; SMTP is taken from the copied email server
    /// when it has SMTP integration settings, and the time zone is taken from the parent's settings
    /// when the parent has any.
    /// </summary>
    private void InitSettings(Customer customer, bool isPack, EmailServer emailServer)
    {
        CustomerSettingDataModel settings =
            isPack ? _customerSettingsService.GetDefaultPackSettings() : _customerSettingsService.GetDefaultSaasSettings();
        var emailSettings = emailServer.GetEmailServerIntegrationSettings();
        if (emailSettings?.Smtp != null)
        {
            settings.Smtp = _customerSettingsService.MapSettingsSmtp(emailSettings.Smtp);
        }

        if (customer.ParentId.HasValue)
        {
            var parentSettings = _customerSettingsService.Get(customer.ParentId.Value);
            if (parentSettings is not null)
            {
                settings.TimeZoneId = parentSettings.TimeZoneId;
            }
        }

        _customerSettingsService.Save(customer.Id, settings);
    }

    /// <summary>
    /// Имеет-ли текущий пользователь доступ к указанному пользователю?
    /// </summary>
    /// <param name="user"></param>
    /// <param name="toUserId"></param>
    /// <returns></returns>
    public bool HasAccess(User user, long toUserId)
    {
        // Access to oneself is always allowed, an unknown target user is always refused, and any
        // other case needs administrator rights over the target user's customer.
        ArgumentNullException.ThrowIfNull(user);

        if (user.Id == toUserId)
        {
            return true;
        }

        // Собственник который хочет редактировать пользователя цели
        var toUser = _userRepository.GetByIds(new List<long>(1) { toUserId }).FirstOrDefault();
        if (toUser == null)
        {
            return false;
        }

        // This int overload passes the roles straight to _adminService, without the empty-roles
        // check of the nullable overload.
        return IsAdmin(user.Roles, toUser.CustomerId);
    }

    /// <summary>
    /// The global CanAccessProfile setting grants access before the user is checked, so a null user
    /// passes only while that setting is on; otherwise the user must administer its own customer.
    /// </summary>
    public bool HasAccessUserGet(User user)
    {
        if (_securitySettings.CanAccessProfile)
        {
            return true;
        }

        ArgumentNullException.ThrowIfNull(user);

        //1)Если текущий пользователь является адмиином к котором хлчет обратится
        if (IsAdmin(user.Roles, user.CustomerId))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deleting a user follows the same rule as HasAccess.
    /// </summary>
    public bool HasAccessUserDelete(User user, long userId)
    {
        return HasAccess(user, userId);
    }

    /// <summary>
    /// Null and Id 0 are rejected, and the customer must already be in the tree cache, whose copy
    /// supplies the old Company.
    /// </summary>
    public bool Update(Customer customer)
    {
        if (customer is null || customer.Id == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Customer Id can not be zero");
        }

        var rolesForUpdate = new List<Role>();

        if (!_customerTreeService.TryGetValue(customer.Id, out var oldCustomer))
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Customer not found {customer.Id}");
        }

        // A Company change renames the customer's Administrator and Default roles with localized
        // prefixes, and other role types keep their names; for example, Company "Acme" with prefix
        // "Administrator" gives "Administrator Acme", and an empty Company leaves only the prefix
        // after Trim.
        if (oldCustomer.Company != customer.Company)
        {
            foreach (var role in _roleService.GetByCustomer(new List<int> { customer.Id }).ToList())
            {
                // Both prefixes are looked up for each role in the customer's Culture, with the
                // two literals passed as alternatives.
                string prefixAll = _messageSettingsService.GetLocalized("Roles.Prefix.All", customer.Culture, "Все", "All");
                string prefixAdmin = _messageSettingsService.GetLocalized("Roles.Prefix.Admin", customer.Culture, "Админ", "Administrator");
                switch (role.Type)
                {
                    case RoleType.Administrator:
                        role.Name = $"{prefixAdmin} {customer.Company}".Trim();
                        rolesForUpdate.Add(role);
                        break;
                    case RoleType.Default:
                        role.Name = $"{prefixAll} {customer.Company}".Trim();
                        rolesForUpdate.Add(role);
                        break;
                }
            }
        }

        // The customer is saved before the roles, and roles are updated only when at least one was
        // renamed.
        _customerRepository.Update(customer);
        if (rolesForUpdate.FastAny())
        {
            _roleService.Update(rolesForUpdate);
        }

        // As in Add, the cache is invalidated before the customer is exported with Status New and
        // reported as updated.
        _customerTreeService.InvalidateCache(true);
        customer.Status = CustomerStatus.New;
        _exportUserOtherSystemService.SendCustomers(new[] { customer });
        _federationChangeNotifier.CustomerUpdated(customer.Id);
        return true;
    }

    /// <summary>
    /// True when any cached Title contains company, ignoring case, so "Ac" counts as existing when
    /// "Acme" is present; a null company throws.
    /// </summary>
    public bool IsExists(string company)
    {
        var any = _customerTreeService.GetAll().Any(x =>
            x.Title.ToUpperInvariant()
                .Contains(company.ToUpperInvariant()));
        return any;
    }

    /// <summary>
    /// Super administrators get true even though their customerIds list is empty; when the user's
    /// own roles yield no customers, the roles are reloaded through _roleService and tried once
    /// more.
    /// </summary>
    public bool HasSuccessCustomers(User user, out ICollection<int> customerIds)
    {
        ArgumentNullException.ThrowIfNull(user);

        customerIds = SuccessCustomers(user.Roles).ToList();
        if (user.IsSuperAdmin())
        {
            return true;
        }

        if (customerIds.FastAny())
        {
            return true;
        }

        //Почему-то не приходят роли
        var roles = _roleService.GetByUser(user, true).ToList();
        customerIds = SuccessCustomers(roles).ToList();
        return customerIds.FastAny();
    }

    public void ChangeOwner(int customerId, long? ownerId)
    {
        _customerRepository.ChangeOwner(customerId, ownerId);
    }

    /// <summary>
    /// Super administrators get an empty list, and null or empty roles give an empty array.
    /// Otherwise each Administrator role bound to a customer in the tree adds that customer's
    /// subtree ids, without duplicates; for example, admin of 1 with tree [1, 2, 3] plus admin of 2
    /// with tree [2, 3] gives [1, 2, 3]. The query is lazy and reads the tree cache when
    /// enumerated, so callers here materialize it with ToList or ToHashSet.
    /// </summary>
    public IEnumerable<int> SuccessCustomers(ICollection<Role> roles)
    {
        if (roles != null && roles.Any(x => x.Type == RoleType.SuperAdministrator))
        {
            return new List<int>(0);
        }

        if (!roles.FastAny())
        {
            return Array.Empty<int>();
        }

        // ищем все кастомеры в ролях пользователя, при этом тот что в ролях
        return
            roles.Where(x => x.Type == RoleType.Administrator && x.CustomerId.HasValue)
                .Select(x => x.CustomerId.Value)
                .Where(x => _customerTreeService.ContainsTreeKey(x))
                .SelectMany(x => _customerTreeService.TryGetTreeValue(x, out var ids) ? ids : new List<int>(0))
                .Distinct();
    }

    /// <summary>
    /// Получение тенантов, доступных пользователю для аудита
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public IEnumerable<int> AuditCustomers(User user)
    {
        // A null user or one with no roles gets [NoCustomerId], a super administrator gets an
        // empty list, and a user whose Administrator roles cover no cached customer also gets
        // [NoCustomerId].
        var roles = user?.Roles;
        if (roles is null || !roles.FastAny())
        {
            return new List<int> { NoCustomerId };
        }

        // ищем все кастомеры в ролях пользователя, при этом тот что в ролях
        if (roles.Any(x => x.Type == RoleType.SuperAdministrator))
        {
            return new List<int>(0);
        }

        var customerIds = SuccessCustomers(roles).ToList();
        if (customerIds.Count == 0)
        {
            return new List<int> { NoCustomerId };
        }

        return customerIds;
    }

    /// <summary>
    /// New roles are named with fixed prefixes, unlike the localized prefixes Update uses; Trim
    /// removes the trailing space when Company is empty.
    /// </summary>
    private static List<Role> GetDefaultRoles(Customer customer)
    {
        var roleAdmin = new Role
        {
            Type = RoleType.Administrator,
            CustomerId = customer.Id,
            Name = $"Админ {customer.Company}".Trim()
        };

        var roleDefault = new Role
        {
            Type = RoleType.Default,
            CustomerId = customer.Id,
            Name = $"Все {customer.Company}".Trim()
        };

        return new List<Role>
        {
            roleAdmin,
            roleDefault
        };
    }

    /// <summary>
    /// Each new customer gets exactly one default quota with a fixed size and name.
    /// </summary>
    private static UserQuota GetDefaultUserQuota(int customerId)
    {
        return new UserQuota
        {
            Size = 5368709120L,
            Name = "Базовая квота",
            CustomerId = customerId,
            IsDefault = true
        };
    }

    /// <summary>
    /// A customer for whom the repository reports no count is cached as 0, and the returned value
    /// is read back from the cache after SetValue.
    /// </summary>
    public CounterContainer UserCountByCustomer(int customerId)
    {
        var key = GetKey(customerId);
        if (_customerUsersCountCache.IsExists(key))
        {
            return _customerUsersCountCache[key];
        }

        var count = _customerRepository.UsersCount(new[] { customerId }).FirstOrDefault()?.Count;
        _customerUsersCountCache.SetValue(key, new CounterContainer { Count = count ?? 0 });
        return _customerUsersCountCache[key];
    }

    /// <summary>
    /// Returns one counter per requested id in request order and fills 0 for customers the
    /// repository reports nothing for; a duplicate id in the request gives a duplicate entry.
    /// </summary>
    public ICollection<CounterContainer<int>> GetUserCountByCustomer(ICollection<int> customerIds)
    {
        ArgumentNullException.ThrowIfNull(customerIds);

        var result = new List<CounterContainer<int>>();
        var dbUserCounter = _customerRepository.UsersCount(customerIds).ToDictionary(x => x.Entity, y => y);
        foreach (var id in customerIds)
        {
            if (dbUserCounter.TryGetValue(id, out var counter))
            {
                result.Add(counter);
            }
            else
            {
                result.Add(new CounterContainer<int>
                {
                    Entity = id,
                    Count = 0
                });
            }
        }

        return result;
    }

    public bool IsAdmin(ICollection<Role> roles, int customerId)
    {
        return _adminService.IsAdmin(roles, customerId);
    }

    /// <summary>
    /// A null customer id or an empty role collection returns false without consulting
    /// _adminService.
    /// </summary>
    public bool IsAdmin(ICollection<Role> roles, int? customerId)
    {
        if (!customerId.HasValue)
        {
            return false;
        }

        if (!roles.FastAny())
        {
            return false;
        }

        return _adminService.IsAdmin(roles, customerId.Value);
    }

    /// <summary>
    /// Checks the user's own Roles first, treating null as none, then roles reloaded through
    /// GetByUser(user, true) as a second chance.
    /// </summary>
    public bool IsAdmin(User user, int? customerId)
    {
        if (user is null)
        {
            return false;
        }

        if (!customerId.HasValue)
        {
            return false;
        }

        var roles = user.Roles ?? new List<Role>(0);
        if (_adminService.IsAdmin(roles, customerId.Value))
        {
            return true;
        }

        roles = _roleService.GetByUser(user, true).ToList();
        if (_adminService.IsAdmin(roles, customerId.Value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when current administers at least one customer subtree or is a super administrator;
    /// either way, customers holds the SuccessCustomers ids, which are empty for super
    /// administrators.
    /// </summary>
    public bool IsAdmin(User current, out ICollection<int> customers)
    {
        ArgumentNullException.ThrowIfNull(current);

        customers = SuccessCustomers(current.Roles).ToList();
        if (!customers.FastAny() && !current.IsSuperAdmin())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks upward through cached parents and records each id in viter: it returns true when an id
    /// repeats, false on reaching a customer without a parent, and throws NotFound when a parent is
    /// not in the cache; for example, 5 → 7 → 5 returns true on the second visit to 5.
    /// </summary>
    private bool CheckLopping(Dictionary<int, Customer> viter, Customer customer)
    {
        if (viter.ContainsKey(customer.Id))
        {
            return true;
        }

        if (!customer.ParentId.HasValue)
        {
            return false;
        }

        viter.Add(customer.Id, customer);
        if (!_customerTreeService.TryGetValue(customer.ParentId.Value, out var parent))
        {
            throw new ApiException(ApiStatusCode.NotFound);
        }

        return CheckLopping(viter, parent);
    }

    /// <summary>
    /// Получение списка тенантов пользователя с фильтрацией
    /// </summary>
    public IEnumerable<CustomerModel> TreeList(User user, string query)
    {
        // The visible set is the subtrees from SuccessCustomers, or the whole cached tree when
        // that set is empty.
        ArgumentNullException.ThrowIfNull(user);

        var customerIds = SuccessCustomers(user.Roles).ToHashSet();
        var tree = _customerTreeService.GetAll();
        var filtered = customerIds.FastAny() ? tree.Where(x => customerIds.Contains(x.Id)).ToList() : tree;
        var accessCustomerIds = filtered.Select(x => x.Id).ToHashSet();

        var result = new List<CustomerModel>();
        if (string.IsNullOrEmpty(query))
        {
            // Roots are visible customers whose parent is absent or outside the visible set, so a
            // subtree administrator sees its own customer as a top-level node.
            var roots = filtered.Where(x => !x.ParentId.HasValue || !accessCustomerIds.Contains(x.ParentId.Value)).ToArray();
            if (roots.FastAny())
            {
                // User and role counts are fetched once for every id under the roots, then
                // MapCustomerModelRecur follows each root's Children.
                var treeIds = roots.SelectMany(x => _customerTreeService.TryGetTreeValue(x.Id, out var ids) ? ids : new List<int>(0)).Distinct().ToList();
                var usersCounter = _customerRepository.UsersCount(treeIds).ToDictionary(x => x.Entity, y => y.Count);
                var rolesCounter = _customerRepository.RolesCount(treeIds).ToDictionary(x => x.Entity, y => y.Count);
                result = roots.Select(x => MapCustomerModelRecur(x, usersCounter, rolesCounter)).ToList();
            }
        }
        else
        {
            // Matches are found by lowercased Company or Title, and each match is linked upward
            // through copies to its topmost visible ancestor.
            query = query.ToLowerInvariantLocal();
            var find = filtered.Where(x => !string.IsNullOrWhiteSpace(x.Company) && x.Company.ToLowerInvariantLocal().Contains(query) || x.Title.ToLowerInvariantLocal().Contains(query)).ToArray();

            var findNodesId = find.Select(x => x.Id).ToHashSet();
            var found = new Dictionary<int, Customer>();
            var tempSuccess = new Dictionary<int, Customer>();

            var successCustomers = filtered.ToDictionary(x => x.Id);

            foreach (var customer in find)
            {
                // FillToParent works on copies, so the Children of cached customers stay
                // untouched; found collects each copied node that has a visible parent, along with
                // each ancestor copy created for one.
                var copyCustomer = FillToParent(CopyCustomer(customer), found, accessCustomerIds, successCustomers, new HashSet<int>());
                // When the returned top node is already in found, that shared instance is used so
                // children attached by earlier matches are kept; tempSuccess is keyed by the top
                // id, so later matches under the same top replace the entry instead of duplicating
                // it.
                if (found.TryGetValue(copyCustomer.Id, out var originalCustomer))
                {
                    copyCustomer = originalCustomer;
                }

                tempSuccess[copyCustomer.Id] = copyCustomer;
            }

            // Counts are requested only for ids recorded in found.
            var treeIds = found.Select(x => x.Key).Distinct().ToList();

            var usersCounter = _customerRepository.UsersCount(treeIds).ToDictionary(x => x.Entity, y => y.Count);
            var rolesCounter = _customerRepository.RolesCount(treeIds).ToDictionary(x => x.Entity, y => y.Count);

            // Passing findNodesId sets IsOpen to true on ancestors added only to reach a match,
            // and to false on the matches themselves.
            result = tempSuccess.Values.Select(x => MapCustomerModelRecur(x, usersCounter, rolesCounter, findNodesId)).ToList();
        }

        return result;
    }

    /// <summary>
    /// Moves up one level per call: it returns the current node when there is no parent, when the
    /// parent is outside successIds, or when the parent was already visited on this walk. Otherwise
    /// the node is registered in dic, attached to the parent's copy (reused from dic or newly
    /// copied from successCustomers), and the walk continues from that parent; the result is the
    /// topmost node reached.
    /// </summary>
    private static Customer FillToParent(Customer customer, Dictionary<int, Customer> dic, HashSet<int> successIds, Dictionary<int, Customer> successCustomers, HashSet<int> visitedIds)
    {
        visitedIds.Add(customer.Id);
        if (!customer.ParentId.HasValue)
        {
            return customer;
        }

        var parentId = customer.ParentId.Value;
        if (!successIds.Contains(parentId))
        {
            return customer;
        }

        if (visitedIds.Contains(parentId))
        {
            return customer;
        }

        dic.TryAdd(customer.Id, customer);
        if (dic.TryGetValue(parentId, out var parentCustomer))
        {
            // A child is attached only when it is not already listed by id and the parent does not
            // already appear inside the child's own subtree, which keeps the built structure free
            // of cycles.
            if (!parentCustomer.Children.FastAny(x => x.Id == customer.Id))
            {
                if (!ContainsCustomer(dic[customer.Id], parentCustomer.Id))
                {
                    parentCustomer.Children ??= new List<Customer>();
                    parentCustomer.Children.Add(customer);
                }
            }
        }
        else
        {
            // successCustomers must hold every id in successIds, or the indexer throws
            // KeyNotFoundException; TreeList builds both from the same filtered list.
            parentCustomer = CopyCustomer(successCustomers[parentId]);
            parentCustomer.Children = new List<Customer> { customer };
            dic.Add(parentId, parentCustomer);
        }

        return FillToParent(parentCustomer, dic, successIds, successCustomers, visitedIds);
    }

    /// <summary>
    /// A depth-first search with an explicit stack; the visited set stops revisits, so the search
    /// ends even when Children loop back.
    /// </summary>
    private static bool ContainsCustomer(Customer customer, int customerId)
    {
        var stack = new Stack<Customer>();
        var visited = new HashSet<int>();
        stack.Push(customer);
        while (stack.TryPop(out var current))
        {
            if (current.Id == customerId)
            {
                return true;
            }

            if (visited.Add(current.Id))
            {
                if (current.Children.FastAny())
                {
                    foreach (var child in current.Children)
                    {
                        stack.Push(child);
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Copies scalar fields only and leaves Children unset, so the search tree is assembled without
    /// changing cached customers.
    /// </summary>
    private static Customer CopyCustomer(Customer customer) => new()
    {
        Id = customer.Id,
        Alias = customer.Alias,
        AuthType = customer.AuthType,
        Company = customer.Company,
        CreatedAt = customer.CreatedAt,
        Description = customer.Description,
        Domain = customer.Domain,
        IsParentSettings = customer.IsParentSettings,
        OwnerId = customer.OwnerId,
        ParentId = customer.ParentId,
        ParentName = customer.ParentName,
        Status = customer.Status,
        Title = customer.Title
    };

    /// <summary>
    /// Maps the customer and its Children recursively; a count missing from its dictionary keeps
    /// its default, and IsOpen is false whenever findedIds is null, as in the unfiltered branch of
    /// TreeList.
    /// </summary>
    private static CustomerModel MapCustomerModelRecur(Customer customer, Dictionary<int, int> usersCount, Dictionary<int, int> rolesCount, HashSet<int> findedIds = null)
    {
        var result = new CustomerModel
        {
            Id = customer.Id,
            Title = customer.Title,
            Company = customer.Company,
            DateOfCreate = customer.CreatedAt,
            ParentName = customer.ParentName,
            IsParentSettings = customer.IsParentSettings,
            OwnerId = customer.OwnerId,
            Domain = customer.Domain,
            Alias = customer.Alias,
            IsOpen = findedIds is not null && !findedIds.Contains(customer.Id)
        };
        
        if (usersCount != null && usersCount.TryGetValue(customer.Id, out var usersCounter))
        {
            result.UsersCount = usersCounter;
        }

        if (rolesCount != null && rolesCount.TryGetValue(customer.Id, out var rolesCounter))
        {
            result.RolesCount = rolesCounter;
        }

        if (customer.Children.FastAny())
        {
            result.Children = new List<CustomerModel>();
            foreach (var child in customer.Children)
            {
                result.Children.Add(MapCustomerModelRecur(child, usersCount, rolesCount, findedIds));
            }
        }

        return result;
    }

    /// <summary>
    /// Filters apply in this order: the forced customer moves to the front, then the id filter, the
    /// skipped subtrees and the query; count is taken after all filters and before paging.
    /// </summary>
    public IEnumerable<Customer> GetByFilters(GetCustomerListRequest request, out int count)
    {
        ArgumentNullException.ThrowIfNull(request);

        var all = _customerTreeService.GetAll();
        if (request.ForceCustomerId.HasValue)
        {
            var forceCustomerId = request.ForceCustomerId.Value;
            all = all.Where(x => x.Id != forceCustomerId).ToList();
            if (_customerTreeService.TryGetValue(forceCustomerId, out var forcedNode))
            {
                all.Insert(0, forcedNode);
            }
        }

        if (request.CustomersFilter.FastAny())
        {
            all = all.Where(x => request.CustomersFilter.Contains(x.Id)).ToList();
        }

        // For each cached skip id, every customer that ContainsTree places under it is removed,
        // and that customer's parent is inserted at the front when the list lacks it.
        if (request.SkipCustomers.FastAny())
        {
            foreach (var id in request.SkipCustomers)
            {
                if (_customerTreeService.TryGetValue(id, out var value))
                {
                    //удаляем детей от пропускаемого родителя
                    all = all.Where(x => !_customerTreeService.ContainsTree(id, x.Id)).ToList();
                    //добавляем родителя от пропускаемого кастомера
                    if (value.ParentId.HasValue && all.FirstOrDefault(x => x.Id == value.ParentId.Value) == null)
                    {
                        if (_customerTreeService.TryGetValue(value.ParentId.Value, out var parent))
                        {
                            all.Insert(0, parent);
                        }
                    }
                }
            }
        }

        var query = request.Query;
        if (!string.IsNullOrEmpty(query))
        {
            query = query.ToUpperInvariant();
            all = all
                .Where(x => !string.IsNullOrWhiteSpace(x.Company) && x.Company.ToUpperInvariant().Contains(query) ||
                            x.Title.ToUpperInvariant().Contains(query)).ToList();
        }

        count = all.Count;
        return all.Skip(request.Offset).Take(request.Count);
    }

    /// <summary>
    /// находим корневого тенанта в предках указанного тенанта
    /// </summary>
    public Customer GetRootCustomer(int customerId)
    {
        // Follows ParentId links through the cache, and nodes records each customer seen, so
        // meeting one twice throws BadRequest naming the repeated id. The loop stops at a customer
        // without a parent, which is returned, for example 9 → 4 → 1 returns customer 1; if a
        // lookup fails, the result is whatever TryGetValue left in customer.
        var nodes = new Dictionary<int, Customer>();
        int nextId = customerId;
        Customer customer = null;
        while (_customerTreeService.TryGetValue(nextId, out customer))
        {
            if (!nodes.TryAdd(customer.Id, customer))
            {
                throw new ApiException(ApiStatusCode.BadRequest,
                    $"Can not resolve root because CustomerId ={customerId} has recursion {customer.Id}");
            }

            if (!customer.ParentId.HasValue)
            {
                break;
            }

            nextId = customer.ParentId.Value;
        }

        return customer;
    }

    /// <summary>
    /// Удаление тенанта
    /// </summary>
    public bool Delete(Customer customer)
    {
        // Deletion is refused with code 58001 while the repository counts any users for the
        // customer.
        ArgumentNullException.ThrowIfNull(customer);

        var customerId = customer.Id;
        //Проверка что в тенанте нет активных пользователей
        var userCount = _customerRepository.UsersCount(new[] { customerId }).FirstOrDefault();
        if (userCount != null && userCount.Count > 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 58001, "CustomerHaveUsers");
        }

        //Если после удаления будут у тенанта дети меняем ему родителя на текущего
        var childIds = _customerRepository.GetChild(customerId).Select(x => x.Id).ToArray();

        // Child ids are read before the delete and then re-parented to the deleted customer's own
        // parent; for example, deleting 5 under 2 moves its children 8 and 9 under 2, and they get
        // no parent when 5 had none.
        _customerRepository.Delete(customerId);
        _roleService.DeleteByCustomer(customerId);
        if (childIds.FastAny())
        {
            _customerRepository.ChangeParent(customer.ParentId, childIds);
        }

        // As in Add and Update, the cache is invalidated first, then the customer is exported with
        // Status Deleted and reported through CustomerDeleted.
        _customerTreeService.InvalidateCache(true);
        customer.Status = CustomerStatus.Deleted;
        _exportUserOtherSystemService.SendCustomers(new[] { customer });
        _federationChangeNotifier.CustomerDeleted(customerId);
        return true;
    }
}
