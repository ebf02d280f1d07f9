/*
 * Paged filter for user authentication history: an optional date range, optional lists of user ids
 * and action types, and a sort field and direction.
 */
using Storage.Server.Dal.Auth;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.UsersHistory;

public sealed class UserAuthHistoryRequest : BasePagedRequest
{
    public DateRangeModel? DateRange { get; set; }

    public List<long>? UserIds { get; set; }
    
    public List<AuthActionType>? ActionTypes { get; set; }

    public SortMode SortDirection { get; set; }

    public AuthUserActionsSortField SortField { get; set; }
}
