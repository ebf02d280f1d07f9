/*
 * Returns paged statistics for disk usage per customer and for user activity by date. Both
 * endpoints narrow the customers a caller may see. They intersect the ids in the request's
 * Customer filter with those from ICustomerScopeAccessService for CurrentUser, then query
 * IStatisticRepository with the result. A total is fetched along with the page. When the total
 * count is zero, the response is left with its defaults.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Statistics;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Impl.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.V2
{
    [Authorize]
    [Route("api/v2/statistics")]
    public class StatisticsControllerV2 : BaseControllerV2
    {
        private readonly IStatisticRepository _statisticRepository;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;

        public StatisticsControllerV2(
            IStatisticRepository statisticRepository,
            ICustomerScopeAccessService customerScopeAccessService)
        {
            _statisticRepository = statisticRepository;
            _customerScopeAccessService = customerScopeAccessService;
        }

        /// <summary>
        /// Request Count and Offset page the items, and SortField and SortOrder order them. Totals
        /// cover all matching rows, not just the page.
        /// </summary>
        [HttpPost]
        [Route("userspace")]
        [RequiresPermission("statistics.disk.read")]
        public IActionResult GetUserSpace([FromBody] UserSpaceStatisticsRequest request)
        {
            if (request == null)
                return BadRequest();
            var response = new UserSpaceStatisticsResponse();
            // These are the customers the current user may see. The request's Customer filter can
            // only narrow them.
            var customers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);
            IList<int> customerIds = null;
            // If several Customer conditions are sent, the last one wins, since each assignment
            // replaces the previous list.
            if (request.FilterConditions.FastAny())

                foreach (var filterCondition in request.FilterConditions)

                    if (filterCondition.Type == Storage.Server.Services.Common.FilterType.Customer)
                        customerIds = filterCondition.NumValues?.Select(x => (int)x).ToList();
            IList<int> items = null;
            // Example: accessible {1,2,3} and filter {2,5} give items {2}. With no filter ids,
            // items is {1,2,3}. With no accessible ids, the filter ids pass through as they are,
            // possibly null.
            if (customers.FastAny() && customerIds.FastAny())
            {
                if (customerIds != null)
                    items = customerIds.Where(x => customers.Contains(x)).ToList();
            }
            else if (customers.FastAny())
            {
                items = customers.ToList();
            }
            else
            {
                items = customerIds;
            }
            var result = _statisticRepository.GetUsersSpacePage(items, request.Count, request.Offset, request.SortField, request.SortOrder);
            // No matching rows: the response goes back with its default totals and items.
            if (result.Total.Count == 0)
                return Ok(response);
            response.TotalCount = result.Total.Count;
            response.Total = new UserSpaceStatisticsItem
            {
                DocsCount = result.Total.DocumentsCount,
                FilesCount = result.Total.FilesCount,
                Space = result.Total.Size
            };

            // Page rows carry a Name; the overall Total row is built without one.
            response.Items = result.Items.Select(x => new UserSpaceStatisticsItem
            {
                DocsCount = x.DocumentsCount,
                FilesCount = x.FilesCount,
                Name = x.Name,
                Space = x.Size
            }).ToList();

            return Ok(response);
        }

        [HttpPost]
        [Route("useractivity")]
        [RequiresPermission("statistics.activity.read")]
        public IActionResult UserActivity([FromBody] UserActivityRequest request)
        {
            // A null body throws here, so this action does not return BadRequest as GetUserSpace
            // does.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var response = GetUserActivityResponse(request);

            return Ok(response);
        }

        /// <summary>
        /// Builds the activity response. Items starts as an empty list, so a result with no
        /// activity still serializes an empty array. The page is queried only when the total shows
        /// rows.
        /// </summary>
        private UserActivityResponse GetUserActivityResponse(UserActivityRequest request)
        {
            var response = new UserActivityResponse { Items = new List<UserActivityItem>() };
            var customers = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);
            FilterCondition date = null;
            IList<int> customerIds = null;

            // Only Customer and Date conditions are read; other filter types are ignored. For
            // repeated types the last condition wins.
            if (request.FilterConditions.FastAny())
                foreach (var filterCondition in request.FilterConditions)
                {
                    switch (filterCondition.Type)
                    {
                        case Storage.Server.Services.Common.FilterType.Customer:
                            customerIds = filterCondition.NumValues?.Select(x => (int)x).ToList();
                            break;
                        case Storage.Server.Services.Common.FilterType.Date:
                            date = filterCondition;
                            break;
                    }
                }
            IList<int> items = null;
            // Same narrowing as in GetUserSpace: intersect when both sets are present, else
            // accessible customers, else the requested ids.
            if (customers.FastAny() && customerIds.FastAny())
            {
                items = customerIds.Where(customers.Contains).ToList();
            }
            else if (customers.FastAny())
            {
                items = customers.ToList();
            }
            else
            {
                items = customerIds;
            }
            // With no Date condition, both bounds are null and the range is passed to the
            // repository unset.
            var total = _statisticRepository.GetUserActivityTotal(items, date?.DateRange?.From, date?.DateRange?.To);
            // The total decides whether the page query runs at all. A zero count skips the second
            // repository call.
            if (total.Count > 0)
            {
                response.TotalCount = total.Count;
                response.Total = new UserActivityItem
                {
                    Visitors = total.Visitors,
                    Auths = total.Auths,
                    Documents = total.Documents,
                    Files = total.Files
                };
                // The page query takes the same customers and date range as the total, so the page
                // rows and the totals describe the same set.
                response.Items = _statisticRepository.GetUserActivity(items, request.Count, request.Offset,
                    date?.DateRange?.From, date?.DateRange?.To, request.SortOrder, request.SortField).Select(x => new UserActivityItem
                    {
                        Date = x.Date,
                        Visitors = x.Visitors,
                        Auths = x.Auths,
                        Documents = x.Documents,
                        Files = x.Files
                    }).ToList();
            }

            return response;
        }
    }
}
