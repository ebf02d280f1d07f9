/*
 * Serves the audit log of user actions: a paged list and a CSV export limited to the customers a
 * user may audit, the history of one document or directory, localized action type names, saving
 * events that come from an external system, and the status of a customer's export schedule.
 * ViewListAsync and Export both build one repository request through GetUserActionRequest. They
 * map the returned rows to items, then hand them to ApplyMonitoringMarks with an audience built
 * from the user and the customer list. Each count and page query shares one request object, so
 * totals and pages use the same filters. SaveExternal must save actions before their descriptions,
 * because descriptions take the Id each action carries after Save.
 */
using System.Globalization;
using System.Text;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using FilterType = Storage.Server.Services.Common.FilterType;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
    public async Task<GetUserActionsPagesResponse> ViewListAsync(
        BasePagedRequest request,
        User user,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        var response = new GetUserActionsPagesResponse();

        // The user's auditable customers serve twice: they limit the query and they build the
        // audience for the monitoring marks.
        var customers = _customersService.AuditCustomers(user).ToList();
    
            var userActionRequest = GetUserActionRequest(request, customers);
            userActionRequest.Culture = user.Culture;

            // The count and the page query start together on the same request, and WhenAll waits
            // for both before either Result is read.
            var totalCountTask = _userActionRepository.CountAsync(userActionRequest, cancellationToken);
            var userContentTask = _userActionRepository.GetListAsync(userActionRequest, cancellationToken);

            await Task.WhenAll(totalCountTask, userContentTask).ConfigureAwait(false);
            // Cancellation is checked again here, so a token cancelled while both queries finished
            // still stops the call.
            cancellationToken.ThrowIfCancellationRequested();

            response.TotalCount = totalCountTask.Result;

            // With a zero total the fetched rows are not mapped, and Items keeps its default.
            if (response.TotalCount > 0)
            {
                var userActionData = userContentTask.Result;

                // The user dictionary built from these rows is passed on to ApplyMonitoringMarks.
                var userDictionary = FillUserData(userActionData);
                response.Items = userActionData.Select(data => MapActionToView(data, user.Culture)).ToList();
                ApplyMonitoringMarks(userActionData, response.Items, user.Culture, CreateAudience(user, customers),
                    userDictionary);
            }
            return response;
    }

    private static UserActionRequest GetUserActionRequest(BasePagedRequest request, List<int> customers)
    {
        // Page size is clamped to 1..100, so a count of 0 gives 1 and 250 gives 100. A negative
        // offset becomes 0, and results come newest first.
        var result = new UserActionRequest
        {
            CustomerIds = customers,

            Size = Math.Min(Math.Max(request.Count, 1), 100),
            Offset = Math.Max(request.Offset, 0),
            Like = request.Query,
            SortMode = SortMode.Desc
        };

        // Null means no Customer filter has been seen yet, which differs from an empty
        // intersection.
        List<int>? searchCustomer = null;

        foreach (var filterCondition in request.FilterConditions ?? new List<FilterCondition>())
        {
            switch (filterCondition.Type)
            {
                case FilterType.Customer:
                    // Keeps positive ids that fit in an int, and only those in the user's list
                    // when that list is non-empty. For example, customers [3,5] and values [5,7,0]
                    // give [5].
                    var customerIds = (filterCondition.NumValues ?? [])
                        .Where(x => x > 0 && x <= int.MaxValue)
                        .Select(x => (int)x)
                        .Where(x => customers.Count == 0 || customers.Contains(x))
                        .Distinct()
                        .ToList();
                    // Repeated Customer filters intersect, so [5,7] followed by [7,9] leaves [7].
                    searchCustomer = searchCustomer == null
                        ? customerIds
                        : searchCustomer.Intersect(customerIds).ToList();
                    // An empty intersection becomes the single id -1, so once a Customer filter is
                    // given the request never carries an empty customer list.
                    result.CustomerIds = searchCustomer.DefaultIfEmpty(-1).ToList();
                    break;
                case FilterType.Date:
                    // A later Date filter overwrites an earlier one. A range without From leaves
                    // StartDate null, and the default below then fills it.
                    result.StartDate = filterCondition?.DateRange?.From;
                    result.EndDate = filterCondition?.DateRange?.To;
                    break;
                case FilterType.Users:
                    // User ids and type codes pass through unchecked, and the last filter of each
                    // kind wins.
                    result.UserIds = filterCondition.NumValues?.ToList();
                    break;
                case FilterType.KindUserAction:
                    result.TypeCodeIds = filterCondition.NumValues?.ToList();
                    break;
            }
        }


        // проверим свежий период записей
        if (!result.StartDate.HasValue)
        {
            // With no start date, the search covers 180 days back from today's UTC midnight.
            result.StartDate = DateTime.UtcNow.Date.AddDays(-180);
        }

        return result;
    }

    public GetUserActionsPagesResponse HistoryViewList(long id, User user, EntityTypes type, int count, int offset)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Only the entity id and type restrict this query, with no customer limit.
        var request = new UserActionRequest
        {
            EntityIds = [id],
            Culture = user.Culture,
            // A zero count or offset means none was given, so a request without them still gets
            // the whole history.
            Size = count > 0 ? count : null,
            Offset = offset > 0 ? offset : null
        };

        switch (type)
        {
            case EntityTypes.Document:
                // и админы, и юзеры видят вообще все события
                request.EntityTypes = [(int)EntityTypes.Document, (int)EntityTypes.InternalDocuments];
                // Document history also matches the InternalDocuments entity type.
                request.ActionTypes = _documentHistoryTypeActions;
                break;
            case EntityTypes.Directory:
                request.EntityTypes = [(int)EntityTypes.Directory];
                // A fresh list is needed here, because AddRange on _documentHistoryTypeActions
                // itself would change the document action set for every later call.
                request.ActionTypes = [];
                request.ActionTypes.AddRange(_documentHistoryTypeActions);
                request.ActionTypes.AddRange(_directoryHistoryTypeActions);
                break;
            // Other entity types leave EntityTypes and ActionTypes unset.
            default:
                break;
        }

        var response = new GetUserActionsPagesResponse
        {
            TotalCount = _userActionRepository.Count(request)
        };

        if (response.TotalCount > 0)
        {
            var userActionData = List(request);

            var customers = _customersService.AuditCustomers(user).ToList();
            response.Items = userActionData.Select(data => MapActionToView(data, user.Culture)).ToList();
            // No user dictionary is passed here, unlike in ViewListAsync.
            ApplyMonitoringMarks(userActionData, response.Items, user.Culture, CreateAudience(user, customers), null);
        }

        return response;
    }

    public UserActionExportFile Export(BasePagedRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        // The header text is localized, with Russian and English fallbacks.
        var headerLine = _messageSettingsService.GetLocalized(ExportHeaderKey, user.Culture,
            ExportHeaderRu, ExportHeaderEn);
        var builder = new StringBuilder().AppendLine(headerLine);

        var customers = _customersService.AuditCustomers(user).ToList();
        var userActionRequest = GetUserActionRequest(request, customers);
        userActionRequest.Culture = user.Culture;
        // The export ignores the requested paging and always takes the first 1000 matching rows.
        userActionRequest.Size = 1000;
        userActionRequest.Offset = 0;

        var userContent = List(userActionRequest);

        var userActionItems = userContent.Select(data => MapExport(data, user.Culture)).ToList();
        ApplyMonitoringMarks(userContent, userActionItems, user.Culture, CreateAudience(user, customers));

        for (var i = 0; i < userActionItems.Count; i++)
        {
            var actionItem = userActionItems[i];
            // Fields are joined with ';' through CsvValueEscaper. Their order has to stay in step
            // with the localized header line. The Id uses invariant formatting.
            builder.AppendLine(
                CsvValueEscaper.JoinRow(';',
                actionItem.Ip,
                actionItem.Browser,
                actionItem.Os,
                actionItem.Date.ToString("dd.MM.yyyy HH:mm:ss"),
                actionItem.User,
                actionItem.Email,
                actionItem.Login,
                actionItem.Page,
                actionItem.Description,
                actionItem.OldValue,
                actionItem.NewValue,
                actionItem.TypeName,
                UserActionsHelper.EntityTypeName(actionItem.EntityType, user.Culture),
                _product,
                actionItem.System,
                actionItem.Id.ToString(CultureInfo.InvariantCulture),
                actionItem.ObjectId,
                FormatExportDate(actionItem.PeriodStart),
                FormatExportDate(actionItem.PeriodEnd)
            ));
        }

        return GetExportFile(builder, user.Culture);
    }

    private UserActionExportFile GetExportFile(StringBuilder builder, string culture)
    {
        var nameBase = _messageSettingsService.GetLocalized(ExportFileNameKey, culture,
            ExportFileNameRu, ExportFileNameEn);
        // The file name uses local server time, with hyphens in the time part because ':' is not
        // allowed in Windows file names. The stream holds the UTF-8 bytes without a byte order
        // mark.
        return new UserActionExportFile
        {
            Name = $"{nameBase} {DateTime.Now.ToString("dd.MM.yyyy HH-mm-ss", CultureInfo.InvariantCulture)}.csv",
            Stream = new MemoryStream(Encoding.UTF8.GetBytes(builder.ToString()))
        };
    }

    public int Count(UserActionRequest request)
    {
        // Takes the request as given, with no defaults applied.
        return _userActionRepository.Count(request);
    }

    /// <summary>
    /// Список всех имеющих отношение к существующим событиям кодов событий, локализованные наименования
    /// и информация о системе-источнике события
    /// </summary>
    /// <param name="count">количество</param>
    /// <param name="offset">смещение от начала списка</param>
    /// <param name="query">строка поиска</param>
    /// <param name="culture">локаль</param>
    /// <returns>Список объектов UserActionTypeInfo</returns>
    public List<UserActionTypeInfo> ListOfUserActionTypes(
        int count, int offset, string? query, string? culture
    )
    {
        if (string.IsNullOrWhiteSpace(culture))
        {
            // A null or blank culture falls back to the default culture before the lookup.
            culture = CultureConst.Default;
        }

        return _userActionRepository.GetActionTypes(count, offset, query, culture);
    }

    /// <summary>
    /// Сохранить информацию о событиях внешней системы
    /// </summary>
    /// <param name="actions">информация о событиях</param>
    public void SaveExternal(List<ExternalUserAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        // Holds one list of type infos per event code. The first action with details for a code
        // defines its names, and later actions with the same code add none.
        var actionTypes = new Dictionary<string, List<UserActionTypeInfo>>(actions.Count);
        List<Tuple<UserActionData, List<UserActionDescription>>> actionsDescriptions = new(actions.Count);

        foreach (var action in actions)
        {
            // An action without details contributes no type info, but it is still saved below.
            if (!actionTypes.ContainsKey(action.EventCode) && action.Details.FastAny())
            {
                actionTypes.Add(action.EventCode, action.Details.Select(x => new UserActionTypeInfo
                {
                    TypeCode = action.EventCode,
                    Culture = x.Culture,
                    Name = x.Title,
                    System = x.System
                }).ToList());
            }

            var actionData = new UserActionData
            {
                Date = action.Timestamp,
                EntityType = EntityTypes.Unknown,
                Type = UserActionType.Custom,
                TypeCode = action.EventCode,
                UserName = action.User,
                UserId = action.UserId.GetValueOrDefault(),
                CustomerId = action.CustomerId,
                Obj = new UserActionJsonBase
                {
                    Context = new ApiContext
                    {
                        Ip = action.Ip,
                        UserAgent = action.UserAgent
                    }
                }
            };
            // Only the context object, holding the IP and user agent, is serialized into Json.
            actionData.Json = Newtonsoft.Json.JsonConvert.SerializeObject(actionData.Obj);
            actionsDescriptions.Add(new(actionData, action.Details.Select(x => new UserActionDescription
            {
                Culture = x.Culture,
                Description = x.Description
            }).ToList()));
        }

        var infoActionTypes = actionTypes.Values.SelectMany(x => x).ToList();
        // Saving types is skipped when no action had details.
        if (infoActionTypes.FastAny())
            _userActionRepository.SaveActionTypes(infoActionTypes);

        var dataActions = actionsDescriptions.Select(x => x.Item1).ToList();
        // The actions must be saved first, since the loop below reads each action's Id to link its
        // descriptions.
        _userActionRepository.Save(dataActions);
        foreach (var descriptions in actionsDescriptions)
        {
            foreach (var description in descriptions.Item2)
                description.ActionId = descriptions.Item1.Id;
        }

        // All descriptions go in one call, and actions without details contribute none.
        _userActionRepository.SaveDescriptions(actionsDescriptions.SelectMany(x => x.Item2).ToList());
    }

    /// <summary>
    /// Измениь статус расписания выгрузок
    /// </summary>
    /// <param name="customerId">id организации</param>
    /// <param name="status">статус выгрузки</param>
    public void ChangeExportScheduleStatus(int customerId, ActionExportStatus status)
    {
        // Works as an upsert: a missing schedule is created with the status, and an existing one
        // has only its Status changed.
        var schedule = _userActionRepository.GetSchedule(customerId);
        if (schedule is null)
        {
            _userActionRepository.SaveSchedule(customerId, status);
        }
        else
        {
            schedule.Status = status;
            _userActionRepository.UpdateSchedule(schedule);
        }
    }
}
