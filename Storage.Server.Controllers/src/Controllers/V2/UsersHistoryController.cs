/*
 * Exposes audit data about user auth actions. Each endpoint requires the statistics.audit.read
 * permission and limits results to the customer ids that GetAccessibleCustomerIds returns for
 * CurrentUser. GetAuthActions turns the request into AuthUserActionsConditions, lets any filter
 * conditions override the plain fields, then counts matching actions before fetching a page of
 * them. GetDefaultFilters builds the first page of user and action filter choices, and GetFilters
 * pages through user filter choices only. Filter listings and counts come from
 * IUserHistoryFiltersService, and actions come from IAuthUserActionsRepository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UsersHistory;
using Storage.Server.Controllers.Services;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Controllers.V2
{
    [Authorize]
    [Route("api/v2/usershistory")]
    [ApiController]
    public class UsersHistoryController : BaseControllerV2
    {
        private readonly IAuthUserActionsRepository _authUserActionsRepository;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IUserHistoryFiltersService _userHistoryFiltersService;

        public UsersHistoryController(
            IAuthUserActionsRepository authUserActionsRepository,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserHistoryFiltersService userHistoryFiltersService)
        {
            _authUserActionsRepository = authUserActionsRepository;
            _customerScopeAccessService = customerScopeAccessService;
            _userHistoryFiltersService = userHistoryFiltersService;
        }

        [HttpPost]
        [Route("authactions")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetAuthActions(UserAuthHistoryRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // Actions starts as an empty list so that a zero count still returns a list rather
            // than null.
            var response = new UserAuthHistoryResponse() { Actions = new List<UserAuthHistoryInfo>(0) };
            var accessCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

            // The top-level request fields are copied first; a missing DateRange leaves both dates
            // null.
            AuthUserActionsConditions conditions = new()
            {
                UserIds = request.UserIds,
                Types =request.ActionTypes,
                Count = request.Count,
                Offset = request.Offset,
                Query = request.Query,
                DateFrom = request.DateRange?.From,
                DateTo = request.DateRange?.To,
                SortField = request.SortField,
                SortDirection = request.SortDirection,
                CustomerIds = accessCustomers
            };

            // Filter conditions override the fields set above and apply in order, so a later
            // condition of the same type wins. For example, UserIds [1, 2] in the request plus a
            // User condition with NumValues [3] queries user 3 only. Types with no case here are
            // ignored.
            if(request.FilterConditions.FastAny())
            {
                foreach (var item in request.FilterConditions)
                {
                    switch (item.Type)
                    {
                        case FilterType.User:
                            conditions.UserIds = item.NumValues;
                            break;

                        case FilterType.Date:
                            // A Date condition without a DateRange clears both bounds, even if the
                            // request set them.
                            conditions.DateFrom = item.DateRange?.From;
                            conditions.DateTo = item.DateRange?.To;
                            break;

                        case FilterType.UserAction:
                            if (item.NumValues.FastAny())
                            {
                                // Each number is cast to int and kept only if AuthActionType
                                // defines it, so undefined codes are dropped. The query is
                                // deferred and runs when the repository enumerates Types. With no
                                // values, the earlier Types stay.
                                conditions.Types = item.NumValues
                                    .Select(x => (int)x)
                                    .Where(x => Enum.IsDefined(typeof(AuthActionType), x))
                                    .Select(x => (AuthActionType)x);
                            }
                            break;
                    }
                }
            }

            // Counting first lets an empty result skip the GetList call; both calls share the same
            // conditions.
            response.TotalCount = _authUserActionsRepository.GetListCount(conditions);

            if (response.TotalCount != 0)
            {
                // Each repository row is projected field by field into UserAuthHistoryInfo.
                response.Actions = _authUserActionsRepository.GetList(conditions)
                    .Select(x => new UserAuthHistoryInfo
                    { 
                        ActionType = x.AuthActionType,
                        Browser = x.Browser,
                        Date = x.Date,
                        DeviceType = x.DeviceType,
                        Ip = x.Ip,
                        Name = x.Name,
                        Os = x.Os,
                        UserId = x.UserId
                    })
                    .ToList();
            }

            return Ok(response);
        }

        [HttpGet]
        [Route("filters/default")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetDefaultFilters([FromQuery] int count)
        {
            // The response holds two entries in fixed order, users then user actions. Each holds
            // its first count items from offset 0 with no query, plus its total.
            var defaultFilters = new List<DefaultUserFilter>();
            var accessCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

            var userFilters = new DefaultUserFilter();
            userFilters.Type = FilterType.User;
            userFilters.Items = _userHistoryFiltersService
                .GetUsersFilter(accessCustomers,
                    count: count,
                    offset: 0,
                    query: null).ToList();
            userFilters.TotalCount = _userHistoryFiltersService
                .GetUsersFilterCount(accessCustomers, query:null);
            defaultFilters.Add(userFilters);

            var actionFilters = new DefaultUserFilter();
            actionFilters.Type = FilterType.UserAction;
            // The action filter also gets CurrentUser's culture, for both the items and the count.
            actionFilters.Items = _userHistoryFiltersService
                .GetUserActionsFilter(count: count,
                    offset: 0,
                    query: null,
                    culture: CurrentUser.Culture).ToList();
            actionFilters.TotalCount = _userHistoryFiltersService
                .GetUserActionsFilterCount(query: null, culture: CurrentUser.Culture);
            defaultFilters.Add(actionFilters);

            var response = new DefaultUserFiltersResponse
            {
                DefaultFilters = defaultFilters.ToList()
            };

            return Ok(response);
        }

        [HttpPost]
        [Route("filter")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            var response = new ProfileFiltersResponse();
            var accessCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

            // Only the User filter type is served; any other type returns a newly constructed
            // ProfileFiltersResponse with nothing set.
            if (request.Type == FilterType.User)
            {
                response.FilterItems = _userHistoryFiltersService
                .GetUsersFilter(accessCustomers,
                    count: request.Count,
                    offset: request.Offset,
                    query: request.Query).ToList();
                response.TotalCount = _userHistoryFiltersService
                    .GetUsersFilterCount(accessCustomers, query: request.Query);
            }

            return Ok(response);
        }
    }
}
