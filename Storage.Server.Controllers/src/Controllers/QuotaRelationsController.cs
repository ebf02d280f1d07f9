/*
 * Exposes HTTP endpoints for listing, filtering, adding, updating and deleting quota relations,
 * and hands the actual work to IQuotaRelationsService and the filter services. Endpoints that take
 * a body reject a null body with BadRequest first. Each endpoint that takes a customer id then
 * resolves the acting user through GetActualCurrentUser and checks HasQuotaAccess for that
 * customer, throwing ApiException with NoRights when the check fails. GetDefaultFilters builds
 * three filter groups in parallel and waits for all of them. GetFilters returns one group, chosen
 * by the requested FilterType, with paging and a search query.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Services;
using Storage.Server.Services.Common;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// API для работы с распределением квот хранения.
    /// </summary>
    [Route("api/v1/[controller]")]
    [Authorize]
    public class QuotaRelationsController : BaseController
    {
        private readonly IQuotaRelationsService _relationsService;
        private readonly IUserHistoryFiltersService _userHistoryFiltersService;
        private readonly IUserFiltersService _userFiltersService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Fixed catalog served as the entity type filter. It is handed out by reference in every
        /// default-filters response, so editing it changes what clients see. TotalCount comes from
        /// its Count, which is 4 entries.
        /// </summary>
        private List<CatalogValue> _entityTypes = new List<CatalogValue>
        {
            new CatalogValue { Name = "Комната", Id = 47 },
            new CatalogValue { Name = "Папка", Id = 3 },
            new CatalogValue { Name = "Пользователь", Id = 5 },
            new CatalogValue { Name = "Роль", Id = 34 }
        };

        /// <summary>
        /// Конструктор QuotaRelationsController.
        /// </summary>
        public QuotaRelationsController(IQuotaRelationsService relationsService,
            IUserHistoryFiltersService userHistoryFiltersService,
            IUserFiltersService userFiltersService,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserRepository userRepository)
        {
            _relationsService = relationsService;
            _userHistoryFiltersService = userHistoryFiltersService;
            _userFiltersService = userFiltersService;
            _customerScopeAccessService = customerScopeAccessService;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Получение списка отношений квоты.
        /// </summary>
        [Route("list")]
        [HttpPost]
        [RequiresPermission("users.quota.read")]
        public IActionResult Get([FromBody] QuotaRelationsPagedRequest request)
        {
            // A missing or unreadable JSON body binds to null, so this check turns it into
            // BadRequest before any user lookup or access check runs.
            if (request is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, "EmptyParameter");
            }

            // The resolved user goes on to the service, so list results depend on that user as
            // well as on the request contents.
            var currentUser = GetActualCurrentUser();
            if (!HasQuotaAccess(currentUser, request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NoEnoughRights, ApiError.NoRights, "NoRights");
            }

            return Ok(_relationsService.GetList(request, currentUser));
        }

        /// <summary>
        /// Получение фильтров отношений квоты.
        /// </summary>
        [Route("filters/default")]
        [HttpGet]
        [RequiresPermission("users.quota.read")]
        public IActionResult GetDefaultFilters([FromQuery] int count, int customerId)
        {
            // No body to validate here; count and customerId are bound from the query string, and
            // the access check runs before any filter query starts.
            var currentUser = GetActualCurrentUser();
            if (!HasQuotaAccess(currentUser, customerId))
            {
                throw new ApiException(ApiStatusCode.NoEnoughRights, ApiError.NoRights, "NoRights");
            }

            // ConcurrentBag is used because the three tasks add to it from different threads. It
            // keeps no insertion order, so the order of filter groups in the response can vary
            // between calls.
            var filters = new ConcurrentBag<DefaultUserFilter>();
            // Every filter query below is scoped to this single customer.
            var customerIds = new List<int> { customerId };
            // The three groups are independent, so each runs as its own task on the default
            // scheduler rather than one after another.
            var tasks = new List<Task>
                {
                    Task.Factory.StartNew(() =>
                    {
                        var filter = new DefaultUserFilter { Type = FilterType.Users };
                        // Offset 0 and a null query give the first page of users, up to count
                        // items, while TotalCount counts all users for the customer with no query
                        // applied.
                        filter.Items = _userHistoryFiltersService.GetUsersFilter(customerIds, count, 0, null).ToList();
                        filter.TotalCount = _userHistoryFiltersService.GetUsersFilterCount(customerIds, null);
                        filters.Add(filter);
                    }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),
                    Task.Factory.StartNew(() =>
                    {
                        var filter = new DefaultUserFilter { Type = FilterType.QuotaFilter };
                        // .Result blocks the pool thread until the async quota query completes,
                        // which keeps the task body synchronous.
                        filter.Items = _userFiltersService.GetQuotaFilterAsync(customerIds, count, 0, null, currentUser.Culture).Result.ToList();
                        // The count method takes the query first and the customer ids second, the
                        // reverse order of GetQuotaFilterAsync.
                        filter.TotalCount = _userFiltersService.GetQuotaFilterCountAsync(null, customerIds).Result;
                        filters.Add(filter);
                    }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),
                    Task.Factory.StartNew(() =>
                    {
                        var filter = new DefaultUserFilter { Type = FilterType.EntityTypesFilter };
                        // No lookup is needed here: the static catalog is returned whole, and
                        // count is ignored for this group.
                        filter.Items = _entityTypes;
                        filter.TotalCount = _entityTypes.Count;
                        filters.Add(filter);
                    }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                };
            // Blocks until all three tasks finish. If any of them throws, WaitAll throws an
            // AggregateException, so the request fails instead of returning a partial set of
            // groups.
            Task.WaitAll(tasks.ToArray());
            return Ok(new DefaultUserFiltersResponse { DefaultFilters = filters.ToList() });
        }

        /// <summary>
        /// Получение фильтров.
        /// </summary>
        [Route("filter")]
        [HttpPost]
        [RequiresPermission("users.quota.read")]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, "EmptyParameter");
            }

            var currentUser = GetActualCurrentUser();
            // A request without CustomerId is rejected as NoRights rather than BadRequest. The
            // access check only runs when a customer id is present, because .Value is read only
            // after HasValue.
            if (!request.CustomerId.HasValue || !HasQuotaAccess(currentUser, request.CustomerId.Value))
            {
                throw new ApiException(ApiStatusCode.NoEnoughRights, ApiError.NoRights, "NoRights");
            }

            var result = new ProfileFiltersResponse();
            var customerIds = new List<int> { request.CustomerId.Value };
            // Only QuotaFilter and Users are served here. Any other type, including
            // EntityTypesFilter, falls to default and returns a ProfileFiltersResponse left at its
            // default values.
            switch (request.Type)
            {
                case FilterType.QuotaFilter:
                    // Count and Offset page the items; for example, Offset 20 with Count 10 asks
                    // for items 21 to 30. TotalCount counts every match for the same query, so the
                    // client can page.
                    result.FilterItems = _userFiltersService.GetQuotaFilterAsync(customerIds, request.Count, request.Offset, request.Query, currentUser.Culture).Result.ToList();
                    result.TotalCount = _userFiltersService.GetQuotaFilterCountAsync(request.Query, customerIds).Result;
                    break;
                case FilterType.Users:
                    result.FilterItems = _userHistoryFiltersService.GetUsersFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _userHistoryFiltersService.GetUsersFilterCount(customerIds, request.Query);
                    break;
                default:
                    break;
            }

            return Ok(result);
        }

        /// <summary>
        /// Добавление отношения квоты.
        /// </summary>
        [HttpPost]
        [RequiresPermission("users.quota.management")]
        public IActionResult AddRelation([FromBody] QuotaRelationAddModel request)
        {
            if (request is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, "EmptyParameter");
            }

            var currentUser = GetActualCurrentUser();
            if (!HasQuotaAccess(currentUser, request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NoEnoughRights, ApiError.NoRights, "NoRights");
            }

            // Add and Update take the same QuotaRelationAddModel. The access check uses its
            // CustomerId, and the service receives both the model and the resolved user.
            _relationsService.Add(request, currentUser);

            return Ok();
        }

        /// <summary>
        /// Обновление отношения квоты.
        /// </summary>
        [HttpPut]
        [RequiresPermission("users.quota.management")]
        public IActionResult UpdateRelation([FromBody] QuotaRelationAddModel request)
        {
            if (request is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.EmptyParameter, "EmptyParameter");
            }

            var currentUser = GetActualCurrentUser();
            if (!HasQuotaAccess(currentUser, request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NoEnoughRights, ApiError.NoRights, "NoRights");
            }

            // Validation runs in the same order as in AddRelation: null body, then customer
            // access, then the service call.
            _relationsService.Update(request, currentUser);

            return Ok();
        }

        /// <summary>
        /// Удаление отношения квоты.
        /// </summary>
        [HttpDelete]
        [RequiresPermission("users.quota.management")]
        public IActionResult DeleteRelation([FromQuery] EntityTypes entityType, long entityId)
        {
            // entityType and entityId come from the query string. This endpoint takes no customer
            // id, and the service receives them together with the resolved user.
            var currentUser = GetActualCurrentUser();

            _relationsService.Delete(entityType, entityId, currentUser);

            return Ok();
        }

        /// <summary>
        /// Wraps CurrentUserHelper with the injected repository, so every action resolves the
        /// acting user the same way.
        /// </summary>
        private Storage.Server.Contracts.Models.User GetActualCurrentUser()
        {
            return CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        }

        /// <summary>
        /// Single place for the customer scope check, so every action applies the same rule.
        /// </summary>
        private bool HasQuotaAccess(Storage.Server.Contracts.Models.User currentUser, int customerId)
        {
            return _customerScopeAccessService.HasAccess(currentUser, customerId);
        }
    }
}
