/*
 * Serves the role-management HTTP API under api/v2/roles: paged search, a short id/name list,
 * single-role reads, create, update, delete, and the option lists for the search filters. Every
 * action resolves the caller through GetActualCurrentUser, and most actions limit their work to
 * the customer ids that the customer-scope service allows for that user. Search batches its
 * lookups of customers, owners, parents and permission-role names into dictionaries that the
 * static MapToModel reads. MapSingleRole instead fetches each related item one at a time. Writes
 * go through MapFromModel or MapPermissionRoleUpdate, then PermissionRoleBindingGuard, then the
 * role service, and quota relations are updated after the role is saved.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Models.Roles;
using Storage.Server.Controllers.Models.V2.Common;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Controllers.V2
{
    /// <summary>
    /// Every action requires an authenticated caller. Each action except GetShortInfoList also
    /// declares a RequiresPermission attribute naming a roles permission.
    /// </summary>
    [Authorize]
    [Route("api/v2/roles")]
    public class RolesController : BaseControllerV2
    {
        private readonly IRoleService _roleService;
        private readonly ICustomersService _customersService;
        private readonly IUserRepository _userRepository;
        private readonly IRoleFiltersService _roleFiltersService;
        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly IQuotaRelationsService _quotaRelationsService;
        private readonly IPermissionRoleRepository _permissionRoleRepository;
        /// <summary>
        /// Decides which customer ids a user may see or act on. Every customer-scope check in this
        /// controller goes through it, including CanAccessRole, Search, Add, Update,
        /// GetShortInfoRoles and both filter actions.
        /// </summary>
        private readonly ICustomerScopeAccessService _customerScopeAccessService;

        public RolesController(
            IRoleService roleService,
            ICustomersService customersService,
            IUserRepository userRepository,
            IRoleFiltersService roleFiltersService,
            IQuotaRelationsRepository quotaRelationsRepository,
            IQuotaRelationsService quotaRelationsService,
            IPermissionRoleRepository permissionRoleRepository,
            ICustomerScopeAccessService customerScopeAccessService)
        {
            _roleService = roleService;
            _customersService = customersService;
            _userRepository = userRepository;
            _roleFiltersService = roleFiltersService;
            _quotaRelationsRepository = quotaRelationsRepository;
            _quotaRelationsService = quotaRelationsService;
            _permissionRoleRepository = permissionRoleRepository;
            _customerScopeAccessService = customerScopeAccessService;
        }

        /// <summary>
        /// Returns one page of roles with a user count per role, matching the request's query, type
        /// and customer filters and skip list. The customer filter is narrowed to the caller's
        /// accessible customers. A null request throws BadRequest with code 51012.
        /// </summary>
        [Route("list")]
        [HttpPost]
        [RequiresPermission("roles.read")]
        public IActionResult Search([FromBody] GetRolesPagedRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }

            var currentUser = GetActualCurrentUser();
            var result = new BasePagedResponse<RoleModel>
            {
                Items = new List<RoleModel>(0)
            };

            var types = new List<RoleType>();
            var customerIds = new List<int>(0);

            // Only Customer and Type conditions are read. Conditions of any other filter type are
            // ignored.
            if (request.FilterConditions.FastAny())
            {
                foreach (var item in request.FilterConditions)
                {
                    switch (item.Type)
                    {
                        case FilterType.Customer:
                            // Each numeric value is cast to int. Several Customer conditions add
                            // to the same list.
                            customerIds.AddRange(item.NumValues.Select(x => (int)x).ToList());
                            break;
                        case FilterType.Type:
                            // Values that are not defined in RoleType are dropped. A condition
                            // made only of unknown values therefore adds no types.
                            var intTypes = item.NumValues
                                .Select(x => (int)x)
                                .Where(x => Enum.IsDefined(typeof(RoleType), x))
                                .Select(x => (RoleType)x)
                                .ToList();

                            // When Customer, Department and Space are all selected, Group is
                            // appended. For example, [Customer, Department, Space] becomes
                            // [Customer, Department, Space, Group]. Selecting only two of the
                            // three adds nothing.
                            if (intTypes.FastAny() && intTypes.Contains(RoleType.Customer) && intTypes.Contains(RoleType.Department) && intTypes.Contains(RoleType.Space))
                            {
                                intTypes.Add(RoleType.Group);
                            }

                            // Types from several Type conditions accumulate, and duplicates are
                            // kept.
                            types.AddRange(intTypes);
                            break;
                    }
                }
            }

            var scopedCustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);

            // взять пересечение, если заказчики указаны в фильтре, иначе взять доступных пользователю заказчиков.
            var resultCustomerIds = scopedCustomerIds.FastAny() && customerIds.FastAny()
                ? customerIds.Where(scopedCustomerIds.Contains).ToList()
                : scopedCustomerIds.FastAny() && !customerIds.FastAny()
                    ? scopedCustomerIds
                    : customerIds;
            // With scope {1,2,3} and filter {2,5}, the service gets {2}. With scope {1,2,3} and
            // filter {5}, it gets an empty list. When the scope list is empty, the filter list is
            // passed unchanged. If both lists are empty, an empty list is sent. The total comes
            // back through the out parameter and becomes TotalCount.
            var roles = _roleService.GetPagedWithUsersCount(new GetRolesRequest
            {
                CustomerIds = resultCustomerIds,
                Count = request.Count,
                Offset = request.Offset,
                Query = request.Query,
                Types = types,
                SkipIds = request.SkipIds
            }, out var total).ToList();

            result.TotalCount = total;
            // A zero total returns the empty item list and skips every related lookup below.
            if (result.TotalCount == 0)
            {
                return Ok(result);
            }

            // MapToModel throws InternalError for any role whose customer is missing from this
            // dictionary. A role without a customer is mapped with an empty customer name.
            // Customers are fetched one call per distinct customer id.
            var customers = roles.Where(x => x.Entity.CustomerId.HasValue).Select(x => x.Entity.CustomerId!.Value).Distinct().Select(x => _customersService.GetById(x)).Where(x => x != null)
                .ToDictionary(x => x!.Id, x => x);
            // Owners are loaded with one batched call. An owner the repository does not return is
            // mapped with a null name rather than causing an error.
            var users = _userRepository.GetByIds(roles.Where(x => x.Entity.OwnerId.HasValue).Select(x => x.Entity.OwnerId!.Value).Distinct().ToList()).ToDictionary(x => x.Id, x => x);
            // Parents are fetched with one GetRole call per distinct parent id, and nulls are
            // dropped. A missing parent is mapped with its id and a null name.
            var parentRoles = roles.Where(x => x.Entity.ParentId.HasValue).Select(x => x.Entity.ParentId!.Value).Distinct().Select(x => _roleService.GetRole(x)).Where(x => x != null).Distinct().ToDictionary(x => x!.Id, x => x);
            // Permission-role names for the whole page come from one batched lookup. Roles without
            // a permission role are skipped there.
            var permissionRoles = GetPermissionRoles(roles.Select(x => x.Entity.PermissionRoleId));
            // Items keep the order in which the role service returned them. Each role is mapped
            // against the shared dictionaries built above.
            result.Items = roles.Select(x => MapToModel(x, customers, users, parentRoles!, permissionRoles)).ToList();

            return Ok(result);
        }

        /// <summary>
        /// Returns id/name pairs sorted by name, for use where roles are picked by name. Personal
        /// roles are always excluded, and Space roles appear only for super admins. This action has
        /// no permission attribute. If the caller cannot be resolved, it returns an empty list
        /// instead of an error.
        /// </summary>
        [HttpGet("shortinfo")]
        public IActionResult GetShortInfoList([FromQuery] string query = null, [FromQuery] int? customerId = null)
        {
            var currentUser = GetActualCurrentUser();
            if (currentUser == null)
            {
                return Ok(new List<ShortInfoModel>(0));
            }

            // A blank or whitespace query becomes null, so no query text is applied. Other queries
            // are trimmed, so "  ops " becomes "ops".
            var normalizedQuery = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
            var isSuperAdmin = currentUser.IsSuperAdmin();

            // GetShortInfoRoles applies the customer scope and treats a customer id of zero or
            // less as no customer.
            var roles = GetShortInfoRoles(currentUser, customerId, normalizedQuery);
            var result = roles
                .Where(role => role.Type != RoleType.Personal && (isSuperAdmin || role.Type != RoleType.Space))
                .OrderBy(x => x.Name)
                .Select(x => new ShortInfoModel
                {
                    Id = x.Id,
                    Name = x.Name
                })
                .ToList();

            return Ok(result);
        }

        /// <summary>
        /// Checks run in a fixed order. An unknown id gives BadRequest with RoleNotFound. A role
        /// whose customer is outside the caller's scope gives NotAcceptable with NoRights. A role
        /// with no customer passes the access check for any caller.
        /// </summary>
        [HttpGet]
        [RequiresPermission("roles.read")]
        public IActionResult GetInfo([FromQuery] long id)
        {
            var role = _roleService.GetRole(id);
            if (role == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.RoleNotFound, nameof(ApiErrorCodes.RoleNotFound));
            }

            if (!CanAccessRole(role))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }

            return Ok(MapSingleRole(role));
        }

        /// <summary>
        /// Checks run in order: the role must exist, then be in the caller's scope, and only then
        /// is its type checked.
        /// </summary>
        [HttpDelete]
        [RequiresPermission("roles.delete")]
        public IActionResult Delete([FromQuery] int id)
        {
            var role = _roleService.GetRole(id);
            if (role == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.RoleNotFound, nameof(ApiErrorCodes.RoleNotFound));
            }

            if (!CanAccessRole(role))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }

            // Personal, Department and Space roles cannot be deleted here. This case returns
            // BadRequest carrying the NoRights code, while access failures return NotAcceptable.
            if (role.Type == RoleType.Personal || role.Type == RoleType.Department || role.Type == RoleType.Space)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }

            _roleService.Delete(id);
            return Ok();
        }

        /// <summary>
        /// A null body returns a plain BadRequest with no error code, unlike Add. Access is checked
        /// against the stored role's customer. For ordinary types it is also checked against the
        /// requested customer, so moving a role to another customer needs access to both customers.
        /// </summary>
        [HttpPut]
        [RequiresPermission("roles.update")]
        public IActionResult Update([FromBody] RoleModel role)
        {
            if (role == null)
            {
                return BadRequest();
            }

            var oldRole = _roleService.GetRole(role.Id);
            if (oldRole == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.RoleNotFound, nameof(ApiErrorCodes.RoleNotFound));
            }

            var currentUser = GetActualCurrentUser();
            if (!CanAccessRole(oldRole, currentUser))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }
            // Department and Space roles accept only a new permission role. Every other field in
            // the request is ignored, the old values are kept, and the quota relation is left
            // untouched. The checks below do not run for these types; only super admins may
            // update Space roles.
            if (oldRole.Type == RoleType.Department || oldRole.Type == RoleType.Space)
            {
                if (oldRole.Type == RoleType.Space && !currentUser.IsSuperAdmin())
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
                }

                // A missing permission role, or one with an id of zero or less, clears the
                // binding. All other stored fields are copied from oldRole.
                var systemRoleUpdate = MapPermissionRoleUpdate(oldRole, role.PermissionRole);
                // The guard gets both the requested and the current permission-role id, and it
                // runs before the role is written.
                PermissionRoleBindingGuard.EnsureCanBind(currentUser, systemRoleUpdate.PermissionRoleId, oldRole.PermissionRoleId, _permissionRoleRepository);
                _roleService.Update(systemRoleUpdate);
                return Ok();
            }

            // The role with id 1 is not allowed to have a parent.
            if (role.Id == 1 && role.Parent != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.CanNotHaveParent, nameof(ApiErrorCodes.CanNotHaveParent));
            }
            // With no parent, the id is compared against 0. For example, Id 7 with Parent 7 is
            // rejected as self-parenting. A role with Id 0 and no parent would hit the same error.
            if (role.Id == (role.Parent?.Id ?? 0L))
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.CanNotSelfParent, nameof(ApiErrorCodes.CanNotSelfParent));
            }

            if (!currentUser.IsSuperAdmin())
            {
                // Non-super-admins cannot change a role's type to Space.
                if (role.Type == RoleType.Space || oldRole.Type == RoleType.Space)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
                }
            }

            // A customer is required, and the caller must have access to it. Its long id is cast
            // to int for the scope check.
            if (role.Customer?.Id is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.ChoseCustomer, nameof(ApiErrorCodes.ChoseCustomer));
            }
            if (!_customerScopeAccessService.HasAccess(currentUser, (int)role.Customer.Id))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }
            // The request fully replaces the stored role. Fields the client leaves out become null
            // or empty; for example, omitted AllowedRoles become an empty list.
            var newRole = MapFromModel(role);
            PermissionRoleBindingGuard.EnsureCanBind(currentUser, newRole.PermissionRoleId, oldRole.PermissionRoleId, _permissionRoleRepository);
            _roleService.Update(newRole);

            // A quota in the request sets the relation to that quota id. A request without a quota
            // removes the role's quota relation, so every update also decides the quota.
            if (role.Quota != null)
            {
                _quotaRelationsService.Update(EntityTypes.Role, role.Id, role.Quota.Id, currentUser);
            }
            else
            {
                _quotaRelationsService.Delete(EntityTypes.Role, role.Id, currentUser);
            }

            return Ok();
        }

        /// <summary>
        /// Checks run in order: a non-null body, a customer, access to that customer, and then the
        /// super-admin rule for Space roles. Only after all of these is the permission-role binding
        /// checked.
        /// </summary>
        [HttpPost]
        [RequiresPermission("roles.create")]
        public IActionResult Add([FromBody] RoleModel role)
        {
            if (role == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }

            if (role.Customer == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCodes.ChoseCustomer, nameof(ApiErrorCodes.ChoseCustomer));
            }

            var currentUser = GetActualCurrentUser();
            if (!_customerScopeAccessService.HasAccess(currentUser, (int)role.Customer.Id))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }
            if (!currentUser.IsSuperAdmin() && role.Type == RoleType.Space)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)ApiPermissionErrorCode.NoRights, nameof(ApiPermissionErrorCode.NoRights));
            }

            var newRole = MapFromModel(role);
            // The current binding is passed as null because the new role has none yet.
            PermissionRoleBindingGuard.EnsureCanBind(currentUser, newRole.PermissionRoleId, null, _permissionRoleRepository);
            // The role returned by the service replaces the local one, so its assigned Id is used
            // for the quota relation and the response.
            newRole = _roleService.Add(newRole);
            // A quota relation is added only when the quota id is non-zero. A null quota or a
            // quota with Id 0 leaves the new role without a quota.
            if ((role.Quota?.Id ?? 0) != 0)
            {
                _quotaRelationsService.Add(EntityTypes.Role, newRole.Id, role.Quota.Id, currentUser);
            }
            // The response is rebuilt by MapSingleRole, which re-reads the customer, owner,
            // parent, children and quota.
            return Ok(MapSingleRole(newRole));
        }

        /// <summary>
        /// Builds the default Type and Customer filter lists on two thread-pool tasks and waits for
        /// both. Count limits the customer items, with offset 0 and no query. The order of
        /// DefaultFilters in the response depends on which task finishes first.
        /// </summary>
        [HttpGet]
        [Route("filters/default")]
        [RequiresPermission("roles.read")]
        public IActionResult GetDefaultFilters([FromQuery] int count)
        {
            // A ConcurrentBag is used because both tasks add to the result at the same time.
            var result = new ConcurrentBag<DefaultUserFilter>();
            var currentUser = GetActualCurrentUser();
            var customersIds = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);
            
            var tasks = new List<Task>
            {
                Task.Factory.StartNew(() =>
                {
                    var typeFilter = new DefaultUserFilter
                    {
                        Type = FilterType.Type,
                        Items = _roleFiltersService.GetRoleTypeFilter(customersIds, false).ToList(),
                        TotalCount = _roleFiltersService.GetRoleTypeFilterCount()
                    };

                    result.Add(typeFilter);

                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),

                Task.Factory.StartNew(() =>
                {
                    var typeFilter = new DefaultUserFilter
                    {
                        Type = FilterType.Customer,
                        Items = _roleFiltersService.GetCustomerFilter(customersIds, count, 0, null).ToList(),
                        TotalCount = _roleFiltersService.GetCustomerFilterCount(customersIds, null)
                    };

                    result.Add(typeFilter);

                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
            };
            // Blocks the request thread until both tasks finish. An exception in either task is
            // rethrown here inside an AggregateException.
            Task.WaitAll(tasks.ToArray());

            return Ok(new DefaultUserFiltersResponse
            {
                DefaultFilters = result.ToList()
            });
        }

        /// <summary>
        /// Returns one page of options for a single filter type. For a type other than Customer or
        /// Type, FilterItems and TotalCount keep their defaults.
        /// </summary>
        [HttpPost]
        [Route("filter")]
        [RequiresPermission("roles.read")]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }

            var result = new ProfileFiltersResponse();
            var currentUser = GetActualCurrentUser();
            var customersIds = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);

            switch (request.Type)
            {
                case FilterType.Customer:
                    result.FilterItems = _roleFiltersService.GetCustomerFilter(customersIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _roleFiltersService.GetCustomerFilterCount(customersIds, request.Query);
                    break;

                case FilterType.Type:
                    // The Type filter ignores the request's Count, Offset and Query.
                    result.FilterItems = _roleFiltersService.GetRoleTypeFilter(customersIds, false).ToList();
                    result.TotalCount = _roleFiltersService.GetRoleTypeFilterCount();
                    break;
            }

            return Ok(result);
        }

        /// <summary>
        /// Re-reads the caller from the repository by id, so checks use the stored user. If the
        /// repository has no such user, it falls back to the request's CurrentUser.
        /// </summary>
        private User GetActualCurrentUser()
        {
            return _userRepository.Get(CurrentUser.Id) ?? CurrentUser;
        }

        private bool CanAccessRole(Role role)
        {
            return CanAccessRole(role, GetActualCurrentUser());
        }

        /// <summary>
        /// A null role or user is denied. A role without a customer is allowed for everyone.
        /// Otherwise, the decision is left to the customer-scope service.
        /// </summary>
        private bool CanAccessRole(Role role, User currentUser)
        {
            if (role == null || currentUser == null)
            {
                return false;
            }

            if (!role.CustomerId.HasValue)
            {
                return true;
            }

            return _customerScopeAccessService.HasAccess(currentUser, role.CustomerId.Value);
        }

        /// <summary>
        /// A null or non-positive customer id becomes null; for example, 0 and -3 both mean no
        /// customer. For non-super-admins, a requested customer outside their scope yields an empty
        /// list, and no customer means all of their scoped customers. Super admins get either the
        /// one requested customer or a search over all roles.
        /// </summary>
        private List<Role> GetShortInfoRoles(User user, int? customerId, string query)
        {
            var normalizedCustomerId = customerId > 0 ? customerId : null;

            if (!user.IsSuperAdmin())
            {
                var scopedCustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(user);
                if (normalizedCustomerId.HasValue)
                {
                    return scopedCustomerIds.Contains(normalizedCustomerId.Value)
                        ? _roleService.GetByCustomer(new List<int> { normalizedCustomerId.Value }, query).ToList()
                        : new List<Role>(0);
                }

                return _roleService.GetByCustomer(scopedCustomerIds, query).ToList();
            }

            return normalizedCustomerId.HasValue
                ? _roleService.GetByCustomer(new List<int> { normalizedCustomerId.Value }, query).ToList()
                : _roleService.SearchAll(query).ToList();
        }

        /// <summary>
        /// Builds the detailed model with a separate lookup for each related item. Unlike
        /// MapToModel, a missing customer, owner, parent or quota leaves that field null instead of
        /// throwing. The model includes children and quota but no Counter or Origin.
        /// </summary>
        private RoleModel MapSingleRole(Role newRole)
        {
            var roleModel = new RoleModel
            {
                Id = newRole.Id,
                Name = newRole.Name,
                CreateOfDate = newRole.Timestamp,
                Type = newRole.Type,
                PermissionRole = MapPermissionRole(
                    newRole.PermissionRoleId,
                    GetPermissionRoles(new long?[] { newRole.PermissionRoleId })),
            };
            if (newRole.CustomerId != null)
            {
                var customer = _customersService.GetById(newRole.CustomerId.Value);
                if (customer != null)
                {
                    roleModel.Customer = new CatalogValue
                    {
                        Id = customer.Id,
                        Name = customer.Title
                    };
                }
            }

            if (newRole.OwnerId != null)
            {
                var owner = _userRepository.Get(newRole.OwnerId.Value);
                if (owner != null)
                {
                    roleModel.Owner = new CatalogValue
                    {
                        Id = owner.Id,
                        Name = owner.Name
                    };
                }
            }

            if (newRole.ParentId != null)
            {
                var parent = _roleService.GetRole(newRole.ParentId.Value);
                if (parent != null)
                {
                    roleModel.Parent = new CatalogValue
                    {
                        Id = parent.Id,
                        Name = parent.Name
                    };
                }
            }

            var children = _roleService.GetChildren(newRole.Id).ToList();
            if (children.FastAny())
            {
                roleModel.Children = children.Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();
            }
            
            // A null ViewAccessRoles gives a null AllowedRoles, not an empty list.
            roleModel.AllowedRoles = newRole.ViewAccessRoles?.Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name,
            }).ToList();
            
            var quota = _quotaRelationsRepository.GetQuota(EntityTypes.Role, newRole.Id);
            if (quota != null)
            {
                roleModel.Quota = new CatalogValue
                {
                    Id = quota.Id,
                    Name = quota.Name
                };
            }

            return roleModel;
        }

        /// <summary>
        /// Reads only the prebuilt dictionaries and makes no calls of its own. A null container or
        /// entity throws InternalError. A missing owner or parent becomes an entry with its id and
        /// a null name.
        /// </summary>
        private static RoleModel MapToModel(
            CounterContainer<Role> role,
            Dictionary<int, Customer> customers,
            Dictionary<long, User> users,
            Dictionary<long, Role> roles,
            Dictionary<long, string> permissionRoles)
        {
            var entity = role?.Entity;
            if (entity == null)
            {
                throw new ApiException(ApiStatusCode.InternalError, "Role is null");
            }

            User owner = null;
            if (entity.OwnerId != null)
            {
                users.TryGetValue(entity.OwnerId.Value, out owner);
            }

            // A role with a customer must find it, as noted in Search.
            Customer customer = null;
            if (entity.CustomerId.HasValue && !customers.TryGetValue(entity.CustomerId.Value, out customer))
            {
                throw new ApiException(ApiStatusCode.InternalError, $"Not found customer {entity.CustomerId.GetValueOrDefault()}");
            }

            Role parent = null;
            if (entity.ParentId != null)
            {
                roles.TryGetValue(entity.ParentId.Value, out parent);
            }

            // A role without a customer gets a CatalogValue with an empty name and the default Id,
            // not a null Customer.
            var result = new RoleModel
            {
                Id = entity.Id,
                Name = entity.Name,
                CreateOfDate = entity.Timestamp,
                Customer = entity.CustomerId != null ? new CatalogValue { Id = entity.CustomerId.Value, Name = customer.Title } : new CatalogValue {Name = string.Empty},
                Owner = entity.OwnerId == null ? null : new CatalogValue { Id = entity.OwnerId.Value, Name = owner?.Name },
                Parent = entity.ParentId == null ? null : new CatalogValue { Id = entity.ParentId.Value, Name = parent?.Name },
                Type = entity.Type,
                Counter = role.Count,
                AllowedRoles = entity.ViewAccessRoles?.Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name,
                }).ToList(),
                Origin = entity.Origin,
                PermissionRole = MapPermissionRole(entity.PermissionRoleId, permissionRoles)
            };

            return result;
        }

        /// <summary>
        /// Callers must ensure Customer is non-null, and its Id is cast to int. A permission-role
        /// id of zero or less, or a missing permission role, maps to null; for example, Id 0 gives
        /// null. Timestamp, Origin and ExternalId are not set.
        /// </summary>
        private static Role MapFromModel(RoleModel model)
        {
            var result = new Role
            {
                Id = model.Id,
                Name = model.Name,
                CustomerId = (int)model.Customer.Id,
                OwnerId = model.Owner?.Id,
                ParentId = model.Parent?.Id,
                Type = model.Type,
                PermissionRoleId = model.PermissionRole?.Id > 0 ? model.PermissionRole.Id : null,
                IsSelfViewAccess = model.HasSelfViewAccess,
                ViewAccessRoles = model.AllowedRoles?.Select(x => new RoleShortInfo
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList() ?? new List<RoleShortInfo>()
            };

            return result;
        }

        /// <summary>
        /// Copies every stored field unchanged except the permission-role id. The PermissionRole
        /// navigation is cleared, and the view-access roles are copied into a new list.
        /// </summary>
        private static Role MapPermissionRoleUpdate(Role oldRole, CatalogValue permissionRole)
        {
            var result = new Role
            {
                Id = oldRole.Id,
                Name = oldRole.Name,
                CustomerId = oldRole.CustomerId,
                OwnerId = oldRole.OwnerId,
                ParentId = oldRole.ParentId,
                Type = oldRole.Type,
                PermissionRoleId = permissionRole?.Id > 0 ? permissionRole.Id : null,
                PermissionRole = null,
                ExternalId = oldRole.ExternalId,
                Parent = oldRole.Parent,
                Timestamp = oldRole.Timestamp,
                ChangeDate = oldRole.ChangeDate,
                IsSelfViewAccess = oldRole.IsSelfViewAccess,
                ViewAccessRoles = oldRole.ViewAccessRoles?.Select(x => new RoleShortInfo
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList() ?? new List<RoleShortInfo>(),
                Origin = oldRole.Origin
            };

            return result;
        }

        /// <summary>
        /// A null input or a list with no ids returns an empty dictionary without a repository
        /// call. Nulls and duplicates are removed first; for example, [3, null, 3, 8] queries [3,
        /// 8].
        /// </summary>
        private Dictionary<long, string> GetPermissionRoles(IEnumerable<long?> permissionRoleIds)
        {
            var ids = permissionRoleIds?
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Distinct()
                .ToList() ?? new List<long>(0);

            if (ids.Count == 0)
            {
                return new Dictionary<long, string>(0);
            }

            return _permissionRoleRepository
                .GetByIds(ids)
                .ToDictionary(x => x.Id, x => x.Name);
        }

        /// <summary>
        /// Returns null when the id is absent or not found in the dictionary. An unknown
        /// permission-role id therefore disappears from the model instead of showing up as an id
        /// with no name.
        /// </summary>
        private static CatalogValue MapPermissionRole(long? permissionRoleId, Dictionary<long, string> permissionRoles)
        {
            if (!permissionRoleId.HasValue || !permissionRoles.TryGetValue(permissionRoleId.Value, out var name))
            {
                return null;
            }

            return new CatalogValue
            {
                Id = permissionRoleId.Value,
                Name = name
            };
        }
    }
}
