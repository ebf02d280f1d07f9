/*
 * Serves the audit log of user actions: the paged list, the customers a caller may audit, filter
 * value lookups, and a CSV export. Every action needs the statistics.audit.read permission.
 * Customer scope comes from ICustomersService.AuditCustomers for CurrentUser. Filter values come
 * from IUserHistoryFiltersService, with action kinds localized by the user's culture. Export
 * stores the generated CSV as a private document in the user's audit directory and returns a link
 * to it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Common;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Services;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.UserActions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Controllers.Controllers.V2
{
    [Authorize]
    [Route("api/v2/[controller]")]
    public class UserActionsController : BaseControllerV2
    {
        private readonly IUserActionService _userActionService;
        private readonly ICustomersService _customersService;
        private readonly IUserHistoryFiltersService _userHistoryFiltersService;
        private readonly IDocumentService _documentService;
        private readonly IDirectoryService _directoryService;
        private readonly IMessageSettingsService _messageSettingsService;

        public UserActionsController(
            IUserActionService userActionService,
            ICustomersService customersService,
            IUserHistoryFiltersService userHistoryFiltersService,
            IDocumentService documentService,
            IDirectoryService directoryService,
            IMessageSettingsService messageSettingsService
            )
        {
            _userActionService = userActionService;
            _customersService = customersService;
            _userHistoryFiltersService = userHistoryFiltersService;
            _documentService = documentService;
            _directoryService = directoryService;
            _messageSettingsService = messageSettingsService;
        }

        [HttpPost]
        [Route("list")]
        [RequiresPermission("statistics.audit.read")]
        public async Task<IActionResult> GetList([FromBody] BasePagedRequest request)
        {
            // The request-aborted token is passed on, so a disconnecting client can cancel the
            // query.
            var result = await _userActionService
                    .ViewListAsync(request, CurrentUser, Request.HttpContext.RequestAborted)
                    .ConfigureAwait(false);

            return Ok(result);
        }

        [HttpGet]
        [Route("customers")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetAuditCustomers()
        {
            // Super admins bypass this list in the filter below; for everyone else, only these ids
            // are returned.
            var allowedCustomers = _customersService.AuditCustomers(CurrentUser).ToList();
            var allowedIds = allowedCustomers.ToHashSet();
            bool hasGlobalAccess = CurrentUser.IsSuperAdmin();

            // Only customers with status Work are listed, sorted by title, as id and name pairs.
            var customers = _customersService.GetAll()
                .Where(x => x.Status == CustomerStatus.Work && (hasGlobalAccess || allowedIds.Contains(x.Id)))
                .OrderBy(x => x.Title)
                .Select(x => new ShortInfoModel { Id = x.Id, Name = x.Title })
                .ToList();

            return Ok(customers);
        }

        [HttpPost]
        [Route("export")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult Export([FromBody] BasePagedRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            // Adds an action-kind filter with every kind when the request names none, before the
            // export is built.
            FillDefaultActions(request);
            var file = _userActionService.Export(request, CurrentUser);
            // The CSV is filed in the audit-type directory resolved for the current user.
            var auditDirectory = _directoryService.GetDirectory(DirectoryType.Audit, CurrentUser);
            var documents = new List<DocumentDataModel>();
            // Upload reports created documents by adding them to the documents list passed as
            // Result. That list is read back below.
            _documentService.Upload(new UploadDocumentRequest
            {
                File = new Storage.Server.Services.Files.Entities.FileResult
                {
                    File = new FileDataModel
                    {
                        MimeType = "text/csv",
                        Name = file.Name,
                        Size = file.Stream.Length,
                        OwnerId = CurrentUser.Id,
                        Timestamp = DateTime.UtcNow,
                        AccessModifier = FileAccessModifier.Private
                    },
                    Stream = file.Stream
                },
                Result = documents,
                Checks = FileUploadChecks.FullTextIndexContent,
                DirectoryId = auditDirectory.Id,
                User = CurrentUser,
                ApiContext = GetApiContext()
            });
            // If Upload added nothing, the id in the link is left empty.
            var document = documents.FirstOrDefault();

            return Ok(new
            {
                uri =
                    $"{_messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/doc.html?id={document?.Id}"
            });
        }

        /// <summary>
        /// Returns the initial values for three filters: date, users and action kinds. Count limits
        /// how many user and action items are returned, starting at offset 0 with no search text.
        /// </summary>
        [HttpGet]
        [Route("filters/default")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetDefaultFilters([FromQuery] int count)
        {
            List<int> customerIds = _customersService.AuditCustomers(CurrentUser).ToList();

            // A concurrent bag is needed because three tasks add to it at once. Its order is not
            // fixed, so callers get the filters in no set order.
            var filters = new ConcurrentBag<DefaultUserFilter>();

            // The three lookups run in parallel, and the request thread blocks until all have
            // finished.
            Task.WaitAll(new List<Task>
            {
                Task.Factory.StartNew(() =>
                {
                    // The date filter carries only its type, with no items or count.
                    var filter = new DefaultUserFilter
                    {
                        Type = Storage.Server.Services.Common.FilterType.Date
                    };

                    filters.Add(filter);
                }),
                Task.Factory.StartNew(() =>
                {
                    // Users are limited to the customers the caller may audit.
                    var filter = new DefaultUserFilter
                    {
                        Type = Storage.Server.Services.Common.FilterType.Users,
                        Items = _userHistoryFiltersService
                            .GetUsersFilter(customerIds, count, 0, null).ToList(),
                        TotalCount = _userHistoryFiltersService
                            .GetUsersFilterCount(customerIds, null)
                    };

                    filters.Add(filter);
                }),
                Task.Factory.StartNew(() =>
                {
                    // Action kinds are not limited by customer, only by the user's culture.
                    var filter = new DefaultUserFilter
                    {
                        Type = Storage.Server.Services.Common.FilterType.KindUserAction,
                        Items = _userHistoryFiltersService.GetUserActionsFilter(count, 0, null, CurrentUser.Culture)
                            .ToList(),
                        TotalCount = _userHistoryFiltersService.GetUserActionsFilterCount(null, CurrentUser.Culture)
                    };

                    filters.Add(filter);
                })
            }.ToArray());

            return Ok(new DefaultUserFiltersResponse { DefaultFilters = filters.ToList() });
        }

        [HttpPost]
        [Route("filter")]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            // A null body is rejected with a BadRequest ApiException instead of a plain 400
            // result.
            if (request == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");

            ProfileFiltersResponse response = new()
            {
            };

            var customerIds = _customersService.AuditCustomers(CurrentUser).ToList();

            // Only Users and KindUserAction are handled. Any other type returns an empty response.
            switch (request.Type)
            {
                case Storage.Server.Services.Common.FilterType.Users:

                    response.FilterItems = _userHistoryFiltersService.GetUsersFilter(customerIds,
                        request.Count, request.Offset, request.Query).ToList();

                    response.TotalCount =
                        _userHistoryFiltersService.GetUsersFilterCount(customerIds,
                            request.Query);

                    break;

                case Storage.Server.Services.Common.FilterType.KindUserAction:

                    response.FilterItems = _userHistoryFiltersService.GetUserActionsFilter(request.Count,
                        request.Offset, request.Query, CurrentUser.Culture).ToList();

                    response.TotalCount = _userHistoryFiltersService.GetUserActionsFilterCount(request.Query,
                        CurrentUser.Culture);


                    break;
            }

            return Ok(response);
        }

        /// <summary>
        /// Ensures the export request carries a KindUserAction condition with values. If none
        /// exists, it adds one with the ids of up to 10000 action kinds in the user's culture.
        /// </summary>
        private void FillDefaultActions(BasePagedRequest request)
        {
            // The test succeeds only when a KindUserAction condition exists and its NumValues has
            // entries. A matching condition with empty values still triggers the append, so the
            // request then holds two such conditions.
            if (request.FilterConditions?.FirstOrDefault(x => x.Type == Storage.Server.Services.Common.FilterType.KindUserAction)
                    ?.NumValues.FastAny() != true)
            {
                if (request.FilterConditions == null)
                    request.FilterConditions = new List<FilterCondition>(1);

                // A null FilterConditions is replaced with a new list first, so the Add cannot
                // fail on null.
                request.FilterConditions.Add(new FilterCondition
                {
                    Type = Storage.Server.Services.Common.FilterType.KindUserAction,
                    NumValues =
                        _userHistoryFiltersService.GetUserActionsFilter(10000, 0, string.Empty, CurrentUser.Culture)
                            .Select(x => x.Id)
                            .ToArray()
                });
            }
        }
    }
}
