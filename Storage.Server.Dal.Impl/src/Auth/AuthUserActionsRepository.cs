/*
 * Writes and lists users' authentication actions in the AuthUserActions table. Add inserts one
 * row. GetList and GetListCount build their WHERE from the same GetConditions list, so the count
 * covers the same rows the list pages through. GetList also sorts and pages with either TOP or
 * OFFSET, and each method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Dal.Auth;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using System.Data;

namespace Storage.Server.Dal.Impl.Auth;

public sealed class AuthUserActionsRepository : RepositoryBase, IAuthUserActionsRepository
{
    public AuthUserActionsRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }

    public void Add(AuthUserAction action)
    {
        ArgumentNullException.ThrowIfNull(action, nameof(action));
        const string sql = @"	INSERT INTO [dbo].[AuthUserActions]([AuthActionType],[UserId],[Login],[Os],[Browser],[DeviceType],[Ip],[Date])
							VALUES(@AuthActionType,@UserId,@Login,@Os,@Browser,@DeviceType,@Ip,@Date)";
        
        using var conn = GetConnection();
        // Enums are sent as ints. DeviceType must have a value, since .Value on a null DeviceType
        // throws before the insert runs.
        conn.Query(sql, new
        {
            AuthActionType = (int)action.AuthActionType,
            action.UserId,
            action.Login,
            action.Os,
            action.Browser,
            DeviceType = (int)action.DeviceType!.Value,
            action.Ip,
            action.Date
        });
    }

    public IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var pagingTop = string.Empty;
        var pagingBottom = string.Empty;
        // The first page uses TOP, and later pages use OFFSET/FETCH, which relies on the ORDER BY
        // the query always has. For example, Offset 40 and Count 20 return rows 41 to 60 of the
        // sorted list.
        if (request.Offset == 0)
        {
            pagingTop = $" TOP({request.Count}) ";
        }
        else
        {
            pagingBottom += $" OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";
        }

        // The name sort falls back to the login when the action has no linked user, and any other
        // sort field sorts by date.
        var sortField = request.SortField switch
        {
            AuthUserActionsSortField.ActionType => "aa.[AuthActionType]",
            AuthUserActionsSortField.Device => "aa.[DeviceType]",
            AuthUserActionsSortField.Name => "ISNULL(u.[Name],aa.[Login])",
            AuthUserActionsSortField.Ip => "aa.[Ip]",
            AuthUserActionsSortField.Os => "aa.[Os]",
            AuthUserActionsSortField.Browser => "aa.[Browser]",
            _ => "aa.[Date]"
        };

        var conditions = GetConditions(request, out var like);

        // Anything other than Desc sorts ascending, the SQL default.
        var sortDirection = request.SortDirection == Storage.Server.Contracts.SortMode.Desc ? "DESC" : "";

        // The returned Name is the contact's full name, so it is null when the action has no
        // linked user or contact.
        var sql = $@"	SELECT {pagingTop} aa.[AuthActionType],aa.[UserId],aa.[Os],aa.[Browser],aa.[DeviceType],aa.[Ip],aa.[Date], c.[FullName] as Name
							FROM [dbo].[AuthUserActions] aa with(nolock)
							LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = aa.UserId 
							LEFT JOIN [dbo].[Contacts] c with(nolock) ON c.Id = u.ContactId
							{SqlHelper.GetWhere(conditions, " AND ")}
							ORDER BY {sortField} {sortDirection} {pagingBottom}";

        using (var conn = GetConnection())
        {
            // Dapper buffers rows by default, so they are read before the connection is disposed.
            // The like pattern wraps Query in % on both sides.
            return conn.Query<AuthUserAction>(sql, new
            {
                dateFrom = request.DateFrom,
                dateTo = request.DateTo,
                like = "%" + request.Query + "%"
            });
        }
    }

    /// <summary>
    /// Counts every row that matches the filter, ignoring paging and sorting.
    /// </summary>
    public int GetListCount(AuthUserActionsConditions request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var conditions = GetConditions(request, out var like);

        string sql = @"	SELECT Count(*) 
							FROM [dbo].[AuthUserActions] aa with(nolock)
							LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = aa.UserId
							LEFT JOIN [dbo].[Contacts] c with(nolock) ON c.Id = u.ContactId
							" + SqlHelper.GetWhere(conditions, " AND ");

        using var conn = GetConnection();
        return conn.QuerySingle<int>(sql, new
        {
            dateFrom = request.DateFrom,
            dateTo = request.DateTo,
            like = "%" + request.Query + "%"
        });
    }

    private static List<string> GetConditions(AuthUserActionsConditions request, out string like)
    {
        like = string.Empty;
        var conditions = new List<string>();
        // The text is matched anywhere in the user's name, the contact's phone number or the
        // contact's email.
        if (!string.IsNullOrEmpty(request.Query))
        {
            conditions.Add("(u.Name like @like OR c.PhoneNumber  like @like OR c.Email like @like)");
        }

        // Type, user and customer ids are written into the SQL text as numbers, so types [1, 3]
        // give IN (1,3). When a list has no ids, no filter is added.
        if (request.Types.FastAny())
        {
            conditions.Add("aa.AuthActionType IN (" + string.Join(",", request.Types.Select(x => (int)x)) + ")");
        }

        if (request.UserIds.FastAny())
        {
            conditions.Add("aa.UserId IN (" + string.Join(",", request.UserIds) + ")");
        }

        // Both date bounds are exclusive and are applied only when set.
        if (request.DateFrom.HasValue)
        {
            conditions.Add("aa.Date > @dateFrom");
        }

        if (request.DateTo.HasValue)
        {
            conditions.Add("aa.Date < @dateTo");
        }

        if (request.CustomerIds.FastAny())
        {
            conditions.Add("u.[CustomerId] IN (" + request.CustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
        }

        return conditions;
    }
}
