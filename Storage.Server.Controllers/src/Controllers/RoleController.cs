/*
 * Exposes HTTP endpoints that list, inspect, create, update, re-parent and delete roles, and
 * attaches to each returned role the id and name of its bound permission role. Reads either go
 * straight to the role repository, scoped to the caller's customer, or go through the customers
 * service's available-roles query. Every change to an existing role first loads it through
 * GetAccessibleRole. That call throws when the role is missing or outside the caller's reach, and
 * the stored customer and type are then copied over the incoming body. Permission-role bindings
 * are settled by ApplyPermissionRoleId and checked by PermissionRoleBindingGuard before anything
 * is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Roles;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.PermissionRoles;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/[controller]")]
    [Authorize]
    public class RoleController : BaseController
    {
        private readonly ICustomersService _customersService;
        private readonly IRoleRepository _roleRepository;
        private readonly IPermissionRoleRepository _permissionRoleRepository;
        /// <summary>
        /// Answers whether a user may reach a given customer and which customer ids it can reach.
        /// It is used both for change checks and to scope the filtered list.
        /// </summary>
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        /// <summary>
        /// Used only by EnsureCanReadRoleList, which demands roles.read at run time instead of
        /// through an attribute.
        /// </summary>
        private readonly IUserPermissionService _userPermissionService;

        public RoleController(
            ICustomersService customersService,
            IRoleRepository roleRepository,
            IPermissionRoleRepository permissionRoleRepository,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserPermissionService userPermissionService)
        {
            _customersService = customersService;
            _roleRepository = roleRepository;
            _permissionRoleRepository = permissionRoleRepository;
            _customerScopeAccessService = customerScopeAccessService;
            _userPermissionService = userPermissionService;
        }

        [HttpGet]
        [Route("")]
        [RequiresPermission("roles.read")]
        public IActionResult Get()
        {
            // Permission-role names for the whole result are filled by MapRolePermissionRoles in
            // one batched lookup.
            var roles = _roleRepository.GetByUser(this.CurrentUser);
            return this.Ok(MapRolePermissionRoles(roles));
        }

        [HttpGet]
        [Route("Info")]
        [RequiresPermission("roles.read")]
        public IActionResult Getinfo([FromQuery] long id)
        {
            var user = this.CurrentUser;
            // The counting query is limited to the caller's customer, so an id belonging to
            // another customer yields null here and a 400 response.
            var roleWithCount = _roleRepository.GetRolesWithUsersCount(user.CustomerId, new[] { id }).FirstOrDefault();
            if (roleWithCount == null)
            {
                return this.BadRequest($"Role with id {id} not founded");
            }

            // The permission-role map holds at most one entry here. If the role has no binding,
            // the map is empty and PermissionRole stays null.
            var resultRole = MapRoleModel(roleWithCount, user.CustomerId, GetPermissionRoles(new[] { roleWithCount.PermissionRoleId }));
            if (resultRole.ParentId.HasValue)
            {
                // A second lookup is needed because the counting query only carries ParentId. A
                // parent that no longer exists leaves ParentName null.
                resultRole.ParentName = this._roleRepository.Get(new List<long> { resultRole.ParentId.Value }).FirstOrDefault()?.Name;
            }

            return this.Ok(resultRole);
        }

        [HttpGet]
        [Route("List")]
        public IActionResult GetList(string like = null, int offset = 0, int? count = null, bool byAccess = false)
        {
            // There is no RequiresPermission attribute on this action. roles.read is demanded only
            // when byAccess is false, so a byAccess request needs only authentication at this
            // level.
            this.EnsureCanReadRoleList(byAccess);
            var roles = _customersService.GetAvailableRoles(CurrentUser, new GetAvailableRolesRequest()
            {
                Like = like,
                Offset = offset,
                Count = count,
                ByAccess = byAccess
            });

            return this.Ok(MapRolePermissionRoles(roles));
        }

        [HttpPost]
        [Route("List")]
        public IActionResult GetList([FromBody] GetRoleListRequest request)
        {
            // A missing body becomes an empty request, so it behaves like the GET variant with
            // default paging and byAccess false, which then requires roles.read.
            request ??= new GetRoleListRequest();
            this.EnsureCanReadRoleList(request.ByAccess);
            // Merges the single CustomerId with the CustomerIds list. Non-positive entries in the
            // list are dropped, but the single CustomerId is kept as given. Example: CustomerId 5
            // and CustomerIds [5, 0, 7] give [5, 5, 7], then distinct [5, 7].
            var customerIds = new List<int>();
            if (request.CustomerId.HasValue)
            {
                customerIds.Add(request.CustomerId.Value);
            }

            if (request.CustomerIds != null)
            {
                foreach (var customerId in request.CustomerIds)
                {
                    if (customerId > 0)
                    {
                        customerIds.Add(customerId);
                    }
                }
            }

            // When no ids were collected, null is passed instead of an empty list.
            var distinctCustomerIds = customerIds.Count == 0 ? null : customerIds.Distinct().ToList();

            var roles = _customersService.GetAvailableRoles(CurrentUser, new GetAvailableRolesRequest()
            {
                Like = request.Like,
                Offset = request.Offset,
                Count = request.Count,
                ByAccess = request.ByAccess,
                CustomerIds = distinctCustomerIds,
                SelectedRoleId = request.SelectedRoleId
            });

            return this.Ok(MapRolePermissionRoles(roles));
        }

        [HttpGet]
        [Route("ListWithCounter")]
        [RequiresPermission("roles.read")]
        public IActionResult GetListWithCounter(string like = null)
        {
            // No id filter is given here, unlike Getinfo, which passes a one-element array. The
            // like text is forwarded as the only narrowing.
            var roles = _roleRepository.GetRolesWithUsersCount(CurrentUser.CustomerId, null, like: like);
            // Resolves every distinct permission-role id across the list in one lookup rather than
            // one query per role.
            var permissionRoles = GetPermissionRoles(roles.Select(x => x.PermissionRoleId));
            var resultRoles = roles
                .Select(role => MapRoleModel(role, CurrentUser.CustomerId, permissionRoles))
                .ToList();

            return this.Ok(resultRoles);
        }

        [HttpPost]
        [Route("")]
        [RequiresPermission("roles.create")]
        public IActionResult Save([FromBody] Role role)
        {
            if (role == null)
                return this.BadRequest();

            // Only a super admin may submit a SuperAdmin-type role. For updates, the type is
            // replaced from storage below anyway.
            if (role.Type == RoleType.SuperAdmin && !CurrentUser.IsSuperAdmin())
                return this.BadRequest("Can not add super user role");

            var currentUser = CurrentUser;
            // An Id of zero or below marks a new role. A positive Id is an update of a stored role
            // that the caller must be able to reach.
            var isCreate = role.Id <= 0L;
            Role currentRole = null;
            if (isCreate)
            {
                // A new role always belongs to the caller's customer, and a non-admin can only
                // create a plain User role, whatever type was sent.
                role.CustomerId = currentUser.CustomerId;
                if (!currentUser.IsAdmin())
                {
                    role.Type = RoleType.User;
                }
            }
            else
            {
                // Throws if the role is missing or out of the caller's reach. Customer and type
                // are then taken from storage, so the body cannot move a role to another customer
                // or change its type.
                currentRole = GetAccessibleRole(role.Id, currentUser);
                role.CustomerId = currentRole.CustomerId;
                role.Type = currentRole.Type;
            }

            // Must run before the guard so that the guard sees the final PermissionRoleId, whether
            // it came from the body's PermissionRole object or from storage.
            ApplyPermissionRoleId(role);
            if (isCreate)
            {
                if (!currentUser.IsAdmin())
                {
                    // A non-admin creating a role cannot bind a permission role, even if one was
                    // sent.
                    role.PermissionRoleId = null;
                }
            }

            // Compares the requested binding with the stored one (null on create) through the
            // permission-role repository. Save is reached only if this returns normally.
            PermissionRoleBindingGuard.EnsureCanBind(currentUser, role.PermissionRoleId, currentRole?.PermissionRoleId, _permissionRoleRepository);
            // The saved instance replaces role, so the Id assigned on create is available for the
            // membership step below.
            role = _roleRepository.Save(role);

            if (isCreate)
            {
                if (!currentUser.IsAdmin())
                {
                    // A non-admin becomes a member of the role they just created. The new Id is
                    // narrowed to int for this call.
                    _roleRepository.AddUserRole(currentUser.Id, (int)role.Id);
                }
            }

            return this.Ok(MapRolePermissionRole(role));
        }

        [HttpPost]
        [Route("FilteredList")]
        [RequiresPermission("roles.read")]
        public IActionResult GetFilteredList([FromBody]GetFilteredRolesListRequest request)
        {
            if (request == null)
                return this.BadRequest("Request can not be empty");

            // Filter bounds use null propagation, so a missing Filters or range object leaves
            // those bounds unset. CustomerIds is never read from the request and always comes from
            // the scope service for the current user.
            var options = new RoleListOptionsExtended
            {
                Query = request.Query,
                UserIds = request.Filters?.UserIds,
                ParentIds = request.Filters?.ParentIds,
                FromRange = request.Filters?.Range?.From,
                ToRange = request.Filters?.Range?.To,
                Offset = request.Offset,
                Count = request.Count,
                SortField = request.SortField,
                SortOrder = request.SortOrder,
                ChangeFrom = request.Filters?.ChangeRange?.From,
                ChangeTo = request.Filters?.ChangeRange?.To,
                CreateFrom = request.Filters?.CreateRange?.From,
                CreateTo = request.Filters?.CreateRange?.To,
                CustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser)
            };

            var response = new GetFilteredRolesListResponse();
            // Count and page share the same options, so TotalCount covers every match while Roles
            // holds only the Offset/Count page.
            response.TotalCount = _roleRepository.GetRoleInfoCount(options);
            response.Roles = _roleRepository
                .GetRoleInfo(options)
                .Select(x => new Storage.Server.Controllers.Models.Roles.RoleInfo
                {
                    Name = x.Name,
                    ChangeDate = x.ChangeDate,
                    DateOfCreate = x.DateOfCreate,
                    Id = x.Id,
                    UserCount = x.UserCount
                }).ToList();

            return this.Ok(response);
        }

        [HttpPost]
        [Route("Update")]
        [RequiresPermission("roles.update")]
        public IActionResult Update([FromBody] Role[] roles)
        {
            if (roles == null)
                return this.BadRequest();

            var currentUser = CurrentUser;
            // Roles are checked and written one at a time, so a failure partway leaves the earlier
            // roles already updated. Null entries are skipped.
            foreach (var role in roles)
            {
                if (role != null)
                {
                    var accessibleRole = GetAccessibleRole(role.Id, currentUser);
                    // The parent is checked only when it is set and differs from the stored one.
                    // Clearing the parent or keeping the same one needs no extra check.
                    if (role.ParentId.HasValue && role.ParentId != accessibleRole.ParentId)
                    {
                        GetAccessibleRole(role.ParentId.Value, currentUser);
                    }

                    role.CustomerId = accessibleRole.CustomerId;
                    role.Type = accessibleRole.Type;
                    ApplyPermissionRoleId(role);
                    // The guard compares the new binding with the stored role's binding, so an
                    // unchanged binding is judged against itself.
                    PermissionRoleBindingGuard.EnsureCanBind(currentUser, role.PermissionRoleId, accessibleRole.PermissionRoleId, _permissionRoleRepository);
                    _roleRepository.Update(role);
                }
            }

            return this.Ok();
        }

        [HttpPost]
        [Route("Delete")]
        [RequiresPermission("roles.delete")]
        public IActionResult Delete([FromBody] long[] roleIds)
        {
            ArgumentNullException.ThrowIfNull(roleIds, nameof(roleIds));
            var currentUser = this.CurrentUser;
            // Every id is checked before anything is deleted, so one forbidden role aborts the
            // whole batch. Ids that are not found are skipped during the checks but are still
            // passed to Delete.
            foreach (var roleId in roleIds)
            {
                var role = FindRole(roleId);
                if (role == null)
                {
                    continue;
                }

                this.EnsureCanChangeRole(role, currentUser);
                // SystemUser, SuperAdmin and Special roles are refused even when the caller has
                // access. This throws code 51006 with BadRequest, whereas EnsureCanChangeRole uses
                // NotAcceptable for the same code.
                if (role.Type == RoleType.SystemUser || role.Type == RoleType.SuperAdmin || role.Type == RoleType.Special)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51006, "NoRights");
                }
            }

            this._roleRepository.Delete(roleIds);
            return this.Ok();
        }

        [HttpPost]
        [Route("ChangeParent")]
        [RequiresPermission("roles.update")]
        public IActionResult Update([FromBody] ChangeParentRoleRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(request.RoleIds, nameof(request.RoleIds));
            var currentUser = this.CurrentUser;
            // A null ParentId detaches the roles from any parent. A non-null ParentId must point
            // to a role the caller can reach.
            if (request.ParentId.HasValue)
            {
                GetAccessibleRole(request.ParentId.Value, currentUser);
            }

            // ToList loads and checks every role before the loop starts, so one inaccessible id
            // throws before any role is changed.
            var roles = request.RoleIds
                .Select(x => this.GetAccessibleRole(x, currentUser))
                .ToList();

            foreach (var role in roles)
            {
                role.ParentId = request.ParentId;
                // Each stored entity is written back with only ParentId changed, one Update call
                // per role.
                this._roleRepository.Update(role);
            }

            return this.Ok();
        }

        /// <summary>
        /// A byAccess listing skips the check. Otherwise roles.read is enforced for the current
        /// user through the permission service.
        /// </summary>
        private void EnsureCanReadRoleList(bool byAccess)
        {
            if (byAccess)
            {
                return;
            }

            this._userPermissionService.EnsurePermissions(CurrentUser, new[]
            {
                "roles.read"
            });
        }

        /// <summary>
        /// customerId is the caller's and matches the customer the rows were queried for. The
        /// permission-role map must already hold the needed ids.
        /// </summary>
        private static RoleModel MapRoleModel(RoleWithCounter role, int customerId, Dictionary<long, string> permissionRoles)
        {
            return new RoleModel
            {
                Id = role.Id,
                Name = role.Name,
                ParentId = role.ParentId,
                CreateOfDate = role.Timestamp,
                ChangeDate = role.ChangeDate,
                Type = role.Type,
                Counter = role.Count,
                CustomerId = customerId,
                PermissionRole = MapPermissionRole(role.PermissionRoleId, permissionRoles)
            };
        }

        /// <summary>
        /// Builds a map from id to name. Nulls and duplicates are removed, and a null or empty
        /// input returns an empty map without touching the repository. Example: [3, null, 3, 8]
        /// queries [3, 8].
        /// </summary>
        private Dictionary<long, string> GetPermissionRoles(IEnumerable<long?> permissionRoleIds)
        {
            var ids = permissionRoleIds?
                .Where(x => x.HasValue)
                .Select(x => x.GetValueOrDefault())
                .Distinct()
                .ToList() ?? new List<long>(0);
            if (ids.Count == 0)
            {
                return new Dictionary<long, string>(0);
            }

            return this._permissionRoleRepository.GetByIds(ids).ToDictionary(x => x.Id, x => x.Name);
        }

        /// <summary>
        /// A null input yields an empty list. The roles are changed in place, and the same objects
        /// are returned with PermissionRole set.
        /// </summary>
        private List<Role> MapRolePermissionRoles(IEnumerable<Role> roles)
        {
            var resultRoles = roles?.ToList() ?? new List<Role>(0);
            var permissionRoles = GetPermissionRoles(resultRoles.Select(x => x.PermissionRoleId));
            foreach (var role in resultRoles)
            {
                role.PermissionRole = MapPermissionRole(role.PermissionRoleId, permissionRoles);
            }

            return resultRoles;
        }

        private Role MapRolePermissionRole(Role role)
        {
            if (role == null)
            {
                return null;
            }

            // Single-role form used after Save. A null role passes straight through.
            role.PermissionRole = MapPermissionRole(role.PermissionRoleId, GetPermissionRoles(new[] { role.PermissionRoleId }));
            return role;
        }

        /// <summary>
        /// A missing role throws 56001 with BadRequest. A role that is found but forbidden throws
        /// from EnsureCanChangeRole.
        /// </summary>
        private Role GetAccessibleRole(long roleId, User currentUser)
        {
            var role = FindRole(roleId);
            if (role == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 56001, "RoleNotFound");
            }

            EnsureCanChangeRole(role, currentUser);
            return role;
        }

        private Role FindRole(long roleId)
        {
            return _roleRepository
                .Get(new List<long> { roleId })
                .FirstOrDefault();
        }

        /// <summary>
        /// A role with a customer is reachable when the scope service grants that customer. A role
        /// without a customer is reachable only by a super admin. Even with access, a
        /// SuperAdmin-type role needs a super admin. Example: an admin who can reach customer 4 may
        /// change a User role of customer 4 but not a SuperAdmin role there.
        /// </summary>
        private void EnsureCanChangeRole(Role role, User currentUser)
        {
            var isSuperAdmin = currentUser.IsSuperAdmin();
            var hasAccess = role.CustomerId.HasValue
                ? _customerScopeAccessService.HasAccess(currentUser, role.CustomerId.Value)
                : isSuperAdmin;
            if (!hasAccess || role.Type == RoleType.SuperAdmin && !isSuperAdmin)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            }
        }

        /// <summary>
        /// A PermissionRole object in the body wins, and an Id of zero or below in it clears the
        /// binding. Without that object, an existing role sent with no PermissionRoleId keeps its
        /// stored value, so a partial update does not unbind it. A new role, or an explicit id, is
        /// left as sent.
        /// </summary>
        private void ApplyPermissionRoleId(Role role)
        {
            if (role.PermissionRole != null)
            {
                role.PermissionRoleId = role.PermissionRole.Id > 0 ? role.PermissionRole.Id : default(long?);
                return;
            }

            if (role.Id <= 0 || role.PermissionRoleId.HasValue)
            {
                return;
            }

            var existing = _roleRepository.Get(new List<long> { role.Id }).FirstOrDefault();
            role.PermissionRoleId = existing?.PermissionRoleId;
        }

        /// <summary>
        /// Returns null when there is no binding or when the id is absent from the map, for example
        /// when the repository returned no row for it.
        /// </summary>
        private static Storage.Server.Contracts.Entities.CatalogValue MapPermissionRole(long? permissionRoleId, Dictionary<long, string> permissionRoles)
        {
            if (!permissionRoleId.HasValue || !permissionRoles.TryGetValue(permissionRoleId.Value, out var name))
            {
                return null;
            }

            return new Storage.Server.Contracts.Entities.CatalogValue
            {
                Id = permissionRoleId.Value,
                Name = name
            };
        }
    }
}
