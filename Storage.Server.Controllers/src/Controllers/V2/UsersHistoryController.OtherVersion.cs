/*
 * Serves audit data under api/v2/usershistory. The endpoints return a paged, filterable history of
 * authentication actions, the default filter lists for that screen, and a search over user filter
 * items. Every endpoint requires the statistics.audit.read permission. Each query is limited to
 * the customer ids that ICustomerScopeAccessService reports as accessible to the current user.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UsersHistory;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/usershistory")]
[ApiController]
public class UsersHistoryController : BaseControllerV2
{
    private readonly IAuthUserActionsRepository _authUserActionsRepository;
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly IUserHistoryFiltersService _userHistoryFiltersService;
    private readonly IUserActionRepository _userActionRepository;
    private readonly IUserService _userService;

    public UsersHistoryController(
        IAuthUserActionsRepository authUserActionsRepository,
        ICustomerScopeAccessService customerScopeAccessService,
        IUserHistoryFiltersService userHistoryFiltersService,
        IUserActionRepository userActionRepository,
        IUserService userService)
    {
        _authUserActionsRepository = authUserActionsRepository;
        _customerScopeAccessService = customerScopeAccessService;
        _userHistoryFiltersService = userHistoryFiltersService;
        _userActionRepository = userActionRepository;
        _userService = userService;
    }

    [HttpPost]
    [Route("authactions")]
    [RequiresPermission("statistics.audit.read")]
    public IActionResult GetAuthActions(UserAuthHistoryRequest request)
    {
        // A missing or unbindable body gets 400.
        if (request == null)
            return BadRequest();

        // Actions starts as an empty list so a zero-count result returns an empty list, not null.
        var response = new UserAuthHistoryResponse
        {
            Actions = new List<UserAuthHistoryInfo>(0)
        };

        // Customer scope restricts both the count and the list queries below.
        var allowedCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

        // Base conditions come from the plain request fields; FilterConditions may then override
        // them.
        var conditions = new AuthUserActionsConditions
        {
            UserIds = request.UserIds,
            Types = request.ActionTypes,
            Count = request.Count,
            Offset = request.Offset,
            Query = request.Query,
            DateFrom = request.DateRange?.From,
            DateTo = request.DateRange?.To,
            SortField = request.SortField,
            SortDirection = request.SortDirection,
            CustomerIds = allowedCustomers
        };

        // Filters are applied in order, so a later filter of the same type overrides an earlier
        // one. A Users filter replaces UserIds even when its NumValues is null, and a Date filter
        // sets both bounds, using null for a missing range.
        if (request.FilterConditions.FastAny())
        {
            foreach (var filter in request.FilterConditions)
            {
                switch (filter.Type)
                {
                    case Storage.Server.Services.Common.FilterType.Users:
                        conditions.UserIds = filter.NumValues;
                        break;

                    case Storage.Server.Services.Common.FilterType.Date:
                        conditions.DateFrom = filter.DateRange?.From;
                        conditions.DateTo = filter.DateRange?.To;
                        break;

                    case Storage.Server.Services.Common.FilterType.AuthAction:
                        // AuthAction replaces Types only when values are present. Each value is
                        // cast to int and dropped if AuthActionType has no such member. The
                        // sequence is deferred and is evaluated when the repository enumerates it.
                        if (filter.NumValues.FastAny())
                        {
                            conditions.Types = filter.NumValues
                                .Select(x => (int)x)
                                .Where(x => System.Enum.IsDefined(typeof(AuthActionType), x))
                                .Select(x => (AuthActionType)x);
                        }
                        break;
                }
            }
        }

        // The count is taken first, and the list query runs only when it is non-zero.
        response.TotalCount = _authUserActionsRepository.GetListCount(conditions);

        if (response.TotalCount != 0)
        {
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
        // count is the page size for both default filters, with offset 0 and no query; TotalCount
        // is the full count regardless of count.
        var filters = new List<DefaultUserFilter>();

        var allowedCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

        var usersFilter = new DefaultUserFilter
        {
            Type = Storage.Server.Services.Common.FilterType.Users,
            Items = _userHistoryFiltersService.GetUsersFilter(allowedCustomers, count, 0, null)
                                              .ToList(),
            TotalCount = _userHistoryFiltersService.GetUsersFilterCount(allowedCustomers, null)
        };

        filters.Add(usersFilter);

        // Action types are localized with the current user's culture and are not scoped by
        // customers.
        var authActionFilter = new DefaultUserFilter
        {
            Type = Storage.Server.Services.Common.FilterType.AuthAction,
            Items = _userHistoryFiltersService.GetUserActionsFilter(count, 0, null, CurrentUser.Culture)
                                        .ToList(),
            TotalCount = _userHistoryFiltersService.GetUserActionsFilterCount(null, CurrentUser.Culture)
        };

        filters.Add(authActionFilter);

        var response = new DefaultUserFiltersResponse
        {
            DefaultFilters = filters.ToList()
        };

        return Ok(response);
    }

    [HttpPost]
    [Route("filter")]
    [RequiresPermission("statistics.audit.read")]
    public IActionResult GetFilters([FromBody] FilterRequestCondition request)
    {
        if (request == null)
            return BadRequest();

        var response = new ProfileFiltersResponse();

        var allowedCustomers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

        // Only the Users filter type is handled; any other type returns the response with its
        // default values.
        if (request.Type == Storage.Server.Services.Common.FilterType.Users)
        {
            response.FilterItems = _userHistoryFiltersService.GetUsersFilter(allowedCustomers, request.Count, request.Offset, request.Query)
                                                             .ToList();

            response.TotalCount = _userHistoryFiltersService.GetUsersFilterCount(allowedCustomers, request.Query);
        }

        return Ok(response);
    }
}
