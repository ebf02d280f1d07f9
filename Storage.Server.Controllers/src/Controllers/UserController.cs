/*
 * Exposes HTTP endpoints under api/v1/User for reading user profiles, searching users, changing
 * user status, roles and customer, and reading a user's storage quota. Each action first checks
 * that the caller is an administrator of every affected user's customer, or of the customer that
 * owns a role. Only then does it hand the work to the user, role, customer, quota and directory
 * services. Get by ids and Search share one per-user call counter kept in a cache. Both reject
 * further calls once that counter passes 30 within the cache entry's lifetime.
 */
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.User;
using Storage.Server.Controllers.Models.Users;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorCode = Storage.Server.Common.Consts.ErrorCode;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller unless it opts out with AllowAnonymous, as the
    /// POST Get action does.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class UserController : BaseController
    {
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Holds the per-user call counters that GetMethodCallIteration creates and increments to
        /// throttle Get and Search.
        /// </summary>
        private readonly ICache<string, MethodCallIteration> _loginIterationCache;
        private readonly IRoleService _roleService;
        private readonly ICustomersService _customersService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly IDirectoryService _directoryService;
        /// <summary>
        /// Cleared as a whole in ChangeCustomer, so moving any user drops every cached directory
        /// list, not just that user's.
        /// </summary>
        private readonly ICache<string, List<DocumentDirectoryDataModel>> _directoryCache;
        private readonly IUserAdminAuditService _userAdminAuditService;

        public UserController(
            IUserRepository userRepository,
            IRoleRepository roleRepository,
            IUserService userService,
            IMessageSettingsService messageSettingsService,
            ICache<string, MethodCallIteration> loginIterationCache,
            IRoleService roleService,
            ICustomersService customersService,
            IUserQuotasRepository userQuotasRepository,
            IUserQuotaService userQuotaService,
            IQuotaRelationsRepository quotaRelationsRepository,
            IDirectoryService directoryService,
            ICache<string, List<DocumentDirectoryDataModel>> directoryCache,
            IUserAdminAuditService userAdminAuditService
            )
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _userService = userService;
            _messageSettingsService = messageSettingsService;
            _loginIterationCache = loginIterationCache;
            _roleService = roleService;
            _customersService = customersService;
            _userQuotasRepository = userQuotasRepository;
            _userQuotaService = userQuotaService;
            _quotaRelationsRepository = quotaRelationsRepository;
            _directoryService = directoryService;
            _directoryCache = directoryCache;
            _userAdminAuditService = userAdminAuditService;
        }

        /// <summary>
        /// Returns the caller's own short profile, built with the request host;
        /// withoutCustomerChildren is passed through to the mapping unchanged.
        /// </summary>
        [HttpGet]
        [Route("")]
        [ETagResponse]
        public IActionResult Get([FromQuery(Name = "withoutCustomerChildren")] bool withoutCustomerChildren = false)
        {
            var currentUser = CurrentUser;
            var result = _userService.MapToShort(currentUser, Request.Host.ToUriComponent(), withoutCustomerChildren: withoutCustomerChildren);
            return Ok(result);
        }

        /// <summary>
        /// Anonymous callers get an empty list rather than an error, which is why this overload
        /// allows anonymous access. Ids are de-duplicated before they are counted, so [5, 5] counts
        /// as one id.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [Route("Get")]
        public IActionResult Get([FromBody] GetUserRequestModel request)
        {
            var currentUser = CurrentUser;
            if (currentUser == null)
            {
                return Ok(new List<object>(0));
            }

            var userIds = request?.Ids;
            if (userIds == null)
            {
                return BadRequest($"{nameof(request)}.{nameof(request.Ids)} can not be empty");
            }
            userIds = userIds.Distinct().ToList();
            var userIdsCount = userIds.Count;
            // Asking only for yourself returns your own record at once, skipping the 1000-id cap,
            // the rate counter and the database lookup.
            if (userIdsCount == 1 && userIds.Contains(currentUser.Id))
            {
                return Ok(MapUser(new[] { currentUser }, true, null));
            }
            const int maxRequestCount = 30;
            const int maxUserIdsCount = 1000;
            if (userIdsCount > maxUserIdsCount)
            {
                return BadRequest("To may userIds");
            }
            // This key is built the same way in Search, so both endpoints add to one shared
            // counter per user.
            var key = $"Method Get user {currentUser.Id}";
            var iteration = GetMethodCallIteration(key);
            // Throttling answers with an empty list and status 200 instead of an error status.
            if (iteration.Count > maxRequestCount)
            {
                return Ok(new List<object>(0));
            }
            var users = _userService.GetByIds(userIds);
            // Customer ids are resolved only in SaaS mode; otherwise Map receives null for them.
            var customerIds = MessageSettingsHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(currentUser) : null;
            var result = MapUser(users, true, customerIds);
            return Ok(result);
        }

        /// <summary>
        /// Maps each user through the user service with the same authorization flag and customer
        /// list, keeping the input order.
        /// </summary>
        private List<object> MapUser(IEnumerable<User> users, bool isAuthorized, List<int> customerIds)
        {
            var result = new List<object>();
            foreach (var user in users)
            {
                result.Add(_userService.Map(user, isAuthorized, customerIds));
            }

            return result;
        }

        /// <summary>
        /// Looks up the counter for the key and creates and caches it with a lifetime argument of
        /// 60 when absent. Increment then runs on every call, including the one that created the
        /// entry, so the caller sees a count that already includes the current request.
        /// </summary>
        private MethodCallIteration GetMethodCallIteration(string key)
        {
            var iteration = _loginIterationCache[key];
            if (iteration == null)
            {
                iteration = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, iteration, 60);
            }
            iteration.Increment();
            return iteration;
        }

        /// <summary>
        /// The checks run in a fixed order: the user must exist (404), the caller must administer
        /// the user's customer, the caller may not target themselves, and only a super admin may
        /// change a super admin.
        /// </summary>
        [HttpGet]
        [Route("ChangeStatus")]
        [RequiresPermission(new[] { "users.status.management" })]
        public IActionResult ChangeStatus(long userId, UserStatus status)
        {
            var user = _userRepository.Get(userId);
            if (user == null)
            {
                return StatusCode(404);
            }
            if (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            if (CurrentUser.Id == userId) //нельзя блокировать самого себя
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.CurrentUserRemovalOrStatusChange, "NoRights");
            }
            if (!CurrentUser.IsSuperAdmin() && user.IsSuperAdmin()) //нельзя блокировать суперадмина обычному админу
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.SuperAdminRemovalOrStatusChange, "NoRights");
            }
            // This condition repeats the rights check made above, which has already thrown when it
            // fails, so the else branch is reached only if IsAdmin answers differently on the
            // second call.
            if (_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
            {
                _userService.ChangeStatus(user.Id, status);
                // Запись в журнал действий администратора
                _userAdminAuditService.LogStatusChange(CurrentUser, new[] { user }, status);

                // The status is set on the loaded object only so the response shows the new value
                // without reading the user again.
                user.Status = status;
                return Ok(ToSafeUserResponse(user));
            }
            else
            {
                return Ok();
            }
        }

        /// <summary>
        /// Projects the user onto a fixed list of properties, so the serialized response carries
        /// exactly these fields and nothing else from User.
        /// </summary>
        private static object ToSafeUserResponse(User user)
        {
            return new
            {
                user.Id,
                user.CustomerId,
                user.ContactId,
                user.Login,
                user.Name,
                user.Email,
                user.Type,
                user.Jid,
                user.Status,
                user.Roles,
                user.Contact,
                user.DateOfCreate,
                user.Modified,
                user.Gender,
                user.PhotoId,
                user.Culture,
                user.HasAvatar,
                user.IsAccessBlocked
            };
        }

        /// <summary>
        /// All rights checks cover every loaded user before anything changes, so one user the
        /// caller may not touch rejects the whole batch. Ids that match no user are not loaded and
        /// take no part in these checks.
        /// </summary>
        [HttpPost]
        [Route("ChangeStatuses")]
        [RequiresPermission(new[] { "users.status.management" })]
        public IActionResult ChangeStatuses([FromBody] ChangeUsersStatusRequest request)
        {
            var users = _userService.GetByIds(request.Ids);
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            if (users.Any(x => CurrentUser.Id == x.Id)) //нельзя блокировать самого себя
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.CurrentUserRemovalOrStatusChange, "NoRights");
            }
            if (!CurrentUser.IsSuperAdmin()) //нельзя блокировать суперадмина обычному админу
            {
                if (users.Any(x => x.IsSuperAdmin()))
                {
                    throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.SuperAdminRemovalOrStatusChange, "NoRights");
                }
            }


            // An empty id list skips both the update and the audit entry and still returns 200.
            if (request.Ids.FastAny())
            {
                // The update uses the requested ids, while the audit entry below records the users
                // that were actually loaded.
                _userService.ChangeStatuses(request.Ids, request.Status);
                // Запись в журнал действий администратора
                _userAdminAuditService.LogStatusChange(CurrentUser, users, request.Status);
            }
            return Ok();
        }
        /// <summary>
        /// A super-user role can be granted only by a super admin. Any other role can be granted by
        /// an administrator of the role's customer, by a super admin, or by a caller who holds that
        /// role.
        /// </summary>
        [HttpGet]
        [Route("AddRole")]
        [RequiresPermission(new[] { "users.roles.management" })]
        public IActionResult AddRole(long userId, int roleId)
        {
            var role = _roleRepository.Get(new List<long> { roleId }).FirstOrDefault();
            if (role == null)
            {
                return BadRequest($"Role not found {roleId}");
            }
            if (role.Type == RoleType.SuperUser && !CurrentUser.IsSuperAdmin())
            {
                return BadRequest($"Can not add super user role {roleId}");
            }
            if (_customersService.IsAdmin(CurrentUser.Roles, role.CustomerId) || CurrentUser.IsSuperAdmin() || (CurrentUser.Roles.FastAny() && CurrentUser.Roles.Any(x => x.Id == roleId)))
            {
                var user = _userRepository.Get(userId);
                if (user == null)
                {
                    return BadRequest($"User not found {userId}");
                }
                // Even with rights over the role, the caller must administer the target user's
                // customer unless they are a super admin.
                if (!CurrentUser.IsSuperAdmin() && !_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
                {
                    throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
                }

                // Builds the complete new role set from the user's current roles plus the new one,
                // de-duplicated. For example, current roles 3 and 7 plus 7 give [3, 7].
                var roleIds = _roleService.GetByUser(user, false).Select(x => x.Id).Append(role.Id).Distinct().ToList();
                // UpdateRoles returns the roles that were kept; if the requested role is not among
                // them, the grant is reported as a rights failure.
                if (!_roleService.UpdateRoles(roleIds, user, CurrentUser).Any(x => x.Id == role.Id))
                {
                    throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
                }
            }
            else
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, $"User {CurrentUser.Id} does not have rights to roleId: {role.Id}");
            }
            return Ok();
        }

        /// <summary>
        /// Roles without a customer id skip the role-customer check, but the caller must still
        /// administer the user's customer.
        /// </summary>
        [HttpDelete]
        [Route("RemoveRole")]
        [RequiresPermission(new[] { "users.roles.management" })]
        public IActionResult RemoveRole(long userId, int roleId)
        {
            var role = _roleRepository.Get(new List<long> { roleId }).FirstOrDefault();
            if (role == null)
            {
                return NotFound($"Role not found {roleId}");
            }
            var currentUser = CurrentUser;
            if (role.CustomerId.HasValue)
            {
                if (!_customersService.IsAdmin(currentUser.Roles, role.CustomerId.Value))
                {
                    return BadRequest($"User is not administrator for this roleId:{roleId}, userId:{userId}");
                }
            }
            var user = _userService.GetByIds(new List<long> { userId }).FirstOrDefault();
            if (user == null)
            {
                return NotFound($"User not found {userId}");
            }
            if (!_customersService.IsAdmin(currentUser.Roles, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            // A super-user role can be removed only by a super admin, and never from the caller's
            // own account, so a super admin cannot drop that role from themselves.
            if (role.Type == RoleType.SuperUser)
            {
                if (!currentUser.IsSuperAdmin() || userId == currentUser.Id)
                {
                    if (userId == currentUser.Id)
                    {
                        return BadRequest($"User can not remove role {RoleType.SuperUser} for him self roleId:{roleId}, userId:{userId}");
                    }
                    return BadRequest($"Role {RoleType.SuperUser} can remove only superuser roleId:{roleId}, userId:{userId}");
                }
            }

            // The user's role cache is reset after the delete so later role reads do not return
            // the removed role.
            _roleRepository.DeleteUserRole(userId, roleId);
            _roleService.ResetUserCache(userId);
            return Ok();
        }

        /// <summary>
        /// Replaces each user's roles with exactly request.RoleIds, so roles missing from the list
        /// are dropped. An empty set of loaded users makes this a no-op that returns 200.
        /// </summary>
        [HttpPost]
        [Route("BulkChangeRoles")]
        [Authorize]
        [RequiresPermission(new[] { "users.roles.management" })]
        public IActionResult BulkChangeRoles([FromBody] BulkChangeRolesRequest request)
        {
            var users = _userRepository.GetByIds(request.UserIds);
            if (!users.FastAny())
            {
                return Ok();
            }
            // Role ids that resolve to no role, or to a role without a customer, pass the
            // following role-customer check; only roles bound to a customer the caller does not
            // administer reject the request.
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            //роли из другого дочернего предприятия
            if (request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null && x.CustomerId.HasValue).Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId.Value)))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }

            // Each user is updated separately, so if an error is thrown partway, the users already
            // processed keep their new roles.
            foreach (var user in users)
            {
                _roleService.UpdateRoles(request.RoleIds, user, CurrentUser);
            }

            return Ok();
        }

        /// <summary>
        /// Unlike BulkChangeRoles, this keeps each user's existing roles and adds the requested
        /// ones. Null UserIds or RoleIds are rejected before any lookup.
        /// </summary>
        [HttpPost]
        [Route("BulkAddRoles")]
        [Authorize]
        [RequiresPermission(new[] { "users.roles.management" })]
        public IActionResult BulkAddRoles([FromBody] BulkChangeRolesRequest request)
        {
            if (request?.UserIds == null)
            {
                return BadRequest("request.UserIds can not be null");
            }
            if (request?.RoleIds == null)
            {
                return BadRequest("request.RoleIds can not be null");
            }
            var users = _userRepository.GetByIds(request.UserIds);
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            //роли из другого дочернего предприятия
            if (request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null && x.CustomerId.HasValue).Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId.Value)))
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            foreach (var user in users)
            {
                // The list may hold duplicates. For example, a request for [2] on a user with
                // roles 2 and 5 gives [2, 2, 5], and UpdateRoles receives it as is.
                var roles = new List<long>(request.RoleIds);
                roles.AddRange(user.Roles.Select(x => x.Id)); // добавляем к имеющимся
                _roleService.UpdateRoles(roles, user, CurrentUser);
            }

            return Ok();
        }

        /// <summary>
        /// The only format check is a non-empty value containing '@'; anything else returns 400
        /// before the repository is queried.
        /// </summary>
        [HttpGet]
        [Route("GetByEmail")]
        public IActionResult GetByEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                return BadRequest();
            }
            var user = _userRepository.GetByEmail(email);
            if (user == null)
            {
                return NotFound("User not found " + email);
            }
            // As in Get, customer ids for mapping are resolved only in SaaS mode.
            var customerIds = MessageSettingsHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(CurrentUser) : null;
            var result = _userService.Map(user, true, customerIds);
            return Ok(result);
        }

        /// <summary>
        /// Exact-email lookup that always answers 200 with a list of zero or one user, unlike
        /// GetByEmail, which returns 400 or 404.
        /// </summary>
        [HttpPost]
        [Route("GetBy")]
        public IActionResult GetBy([FromBody] GetUserRequestByQueryModel request)
        {
            return GetBypass(request);
        }

        [HttpPost]
        [Route("Search")]
        public IActionResult Search([FromBody] GetUserRequest request, [FromQuery(Name = "short")] bool shortResult = false)
        {
            // Throttling here throws 429 instead of returning an empty list, yet it counts against
            // the same counter as the Get action.
            if (request == null)
            {
                return BadRequest("Request can not be null");
            }
            var key = $"Method Get user {CurrentUser?.Id}";
            var iteration = GetMethodCallIteration(key);
            if (iteration.Count > 30)
            {
                throw new ApiException(ApiStatusCode.Status429TooManyRequests, "User try auth to many times: " + key);
            }
            var currentUser = CurrentUser;

            // The search scope defaults to the caller's own customer and widens to all available
            // customers unless OnlyCurrentCustomer is true.
            IList<int> customerIds = new List<int> { currentUser.CustomerId };
            if (request.OnlyCurrentCustomer == null || request.OnlyCurrentCustomer == false)
            {
                customerIds = _customersService.GetAvailableCustomers(currentUser);
            }
            if (request.CustomerIds?.Count > 0)
            {
                // фильтруем по полученному списку customerIds
                customerIds = customerIds.Intersect(request.CustomerIds).ToList();
                // When the requested customers do not overlap the allowed ones, a super admin
                // searches the requested list as given, and anyone else gets an empty result. For
                // example, allowed [1, 2] and requested [3] lets a super admin search [3], while
                // others receive [].
                if (CurrentUser.IsSuperAdmin() && customerIds.Count == 0)
                {
                    customerIds = request.CustomerIds;
                }
                if (customerIds.Count == 0)
                {
                    return Ok(new List<object>(0));
                }
            }

            // In short mode child customers are left out of the result through
            // WithoutCustomerChildren.
            var conditions = new UserListConditions
            {
                Query = request.Query,
                Count = request.Size,
                CustomerIds = customerIds,
                Offset = request.Offset,
                SortOrderField = request.SortOrderField,
                SortOrder = request.SortOrder,
                CurrentUserId = currentUser.Id,
                Ids = request.Ids,
                WithoutCustomerChildren = shortResult, //если short - не выводим дочерние вендоры
            };
            var users = _userService.Search(conditions, currentUser);
            return Ok(users);
        }

        /// <summary>
        /// The caller must administer the target customer, and the customer must exist, before any
        /// user is touched.
        /// </summary>
        [HttpPost]
        [Route("ChangeCustomer")]
        [RequiresPermission(new[] { "users.filial.management" })]
        public IActionResult ChangeCustomer([FromBody] ChangeCustomerRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            if (!_customersService.IsAdmin(CurrentUser.Roles, request.CustomerId))
            {
                return StatusCode(406);
            }
            var customer = _customersService.GetById(request.CustomerId);
            if (customer == null)
            {
                return BadRequest("Incorrect customer");
            }
            if (!request.UserIds.FastAny())
            {
                return BadRequest("Empty user ids");
            }
            // Users whose current customer the caller does not administer are skipped silently
            // instead of failing the request.
            var users = _userService.GetByIds(request.UserIds).Where(user => _customersService.IsAdmin(CurrentUser.Roles, user.CustomerId));
            foreach (var user in users)
            {
                _userService.ChangeCustomer(user, request.CustomerId);
            }
            // The root-directory cache is reset for every requested id, including ids that were
            // skipped or not found.
            _directoryService.ResetRootDirectoriesCache(request.UserIds);
            _directoryCache.Clear();
            return Ok();
        }

        /// <summary>
        /// A user may read their own quota; reading anyone else's needs administrator rights over
        /// that user's customer.
        /// </summary>
        [HttpGet]
        [Route("Quotas")]
        public IActionResult GetQuotas([FromQuery] long userId)
        {
            var user = _userService.GetByIds(new List<long> { userId }).FirstOrDefault();
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.UserIsNotExists, "UserIsNotExists");
            }
            if (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId) && userId != CurrentUser.Id)
            {
                throw new ApiException(ApiStatusCode.Status406NotAcceptable, ErrorCode.NoRights, "NoRights");
            }
            var metrics = _userQuotasRepository.GetMetricsByUser(userId);
            // Missing usage metrics count as 0 used bytes.
            var quotaModel = new QuotaModel()
            {
                UsedSize = metrics?.UsedMemory ?? 0
            };
            // QuotaSize is set only when the user has a quota relation, and it is 0 when the
            // related quota cannot be found.
            var relation = _quotaRelationsRepository.GetByEntityId(EntityTypes.User, userId);
            if (relation != null)
            {
                quotaModel.QuotaSize = _userQuotaService.Get(relation.QuotaId)?.Size ?? 0;
            }
            return Ok(quotaModel);
        }

        /// <summary>
        /// Returns an empty list for an empty query or an unknown email, so callers tell the two
        /// outcomes apart only by the list being empty.
        /// </summary>
        private IActionResult GetBypass(GetUserRequestByQueryModel request)
        {
            var result = new List<object>();
            if (string.IsNullOrEmpty(request.Query))
            {
                return Ok(result);
            }
            var user = _userRepository.GetByEmail(request.Query);
            if (user == null)
            {
                return Ok(result);
            }
            // Customer ids for mapping follow the same SaaS-only rule as Get and GetByEmail.
            var customerIds = MessageSettingsHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(CurrentUser) : null;
            result.Add(_userService.Map(user, true, customerIds));
            return Ok(result);
        }
    }
}
