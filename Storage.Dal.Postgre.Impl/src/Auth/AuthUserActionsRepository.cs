/*
 * Records authentication events in AuthUserActions and serves a filtered, sorted, paged list of
 * them together with a matching total. GetList and GetListCount share GetConditions, which turns
 * the request into WHERE fragments. The date and text values are passed as the named parameters
 * dateFrom, dateTo and like, while type, user and customer ids are written into IN lists as
 * numbers. Both queries left-join Users and Contacts so that the text and customer filters can
 * reach user and contact columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Auth;

public class AuthUserActionsRepository : RepositoryBase, IAuthUserActionsRepository
{
	public AuthUserActionsRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// A null DeviceType is stored as 0, and AuthActionType is stored as its integer value.
	/// </summary>
	public void Add(AuthUserAction action)
	{
		ArgumentNullException.ThrowIfNull(action, "action");
		using (IDbConnection dbConnection = GetConnection())
		{
			dbConnection.Execute("INSERT INTO public.\"AuthUserActions\"(\"AuthActionType\",\"UserId\",\"Login\",\"Os\",\"Browser\",\"DeviceType\",\"Ip\",\"Date\") VALUES(:AuthActionType,:UserId,:Login,:Os,:Browser,:DeviceType,:Ip,:Date)", new
			{
				AuthActionType = (int)action.AuthActionType,
				UserId = action.UserId,
				Login = action.Login,
				Os = action.Os,
				Browser = action.Browser,
				DeviceType = (int?)action.DeviceType ?? 0,
				Ip = action.Ip,
				Date = action.Date
			});
		}
	}

	/// <summary>
	/// The switch maps the requested sort to a column. Any other or unset sort field falls back to
	/// Date. Name sorts by the user's name, or by the action's own Login when no user row matches.
	/// </summary>
	public IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request)
	{
		ArgumentNullException.ThrowIfNull(request, "request");
		string sortField;
		switch (request.SortField)
		{
		case AuthUserActionsSortField.AuthActionType:
			sortField = "aa.\"AuthActionType\"";
			break;
		case AuthUserActionsSortField.Ip:
			sortField = "aa.\"Ip\"";
			break;
		case AuthUserActionsSortField.Os:
			sortField = "aa.\"Os\"";
			break;
		case AuthUserActionsSortField.Browser:
			sortField = "aa.\"Browser\"";
			break;
		case AuthUserActionsSortField.DeviceType:
			sortField = "aa.\"DeviceType\"";
			break;
		case AuthUserActionsSortField.Name:
			sortField = "coalesce(u.\"Name\",aa.\"Login\")";
			break;
		default:
			sortField = "aa.\"Date\"";
			break;
		}
		List<string> conditions = GetConditions(request);
		string selectSql = "SELECT aa.\"AuthActionType\",aa.\"UserId\",aa.\"Os\",aa.\"Browser\",aa.\"DeviceType\",aa.\"Ip\",aa.\"Date\", c.\"FullName\" as Name FROM public.\"AuthUserActions\" aa LEFT JOIN public.\"Users\" u ON u.\"Id\" = aa.\"UserId\" LEFT JOIN public.\"Contacts\" c ON c.\"Id\" = u.\"ContactId\" ";
		// Sorting is ascending unless SortDirection is DESC. Count and Offset go straight into
		// LIMIT and OFFSET: Count 20 with Offset 40 returns rows 41 to 60 of the sorted result.
		// The Name column returned is the contact's FullName, which can differ from the value
		// sorted on.
		string sql = selectSql + $"{SqlHelper.GetWhere(conditions, " AND ")} ORDER BY {sortField} {((request.SortDirection == SortMode.DESC) ? "DESC" : "")} LIMIT {request.Count} OFFSET {request.Offset}";
		using IDbConnection cnn = GetConnection();
		// like is always sent, even when Query is empty. It only takes effect when GetConditions
		// added the text condition.
		return cnn.Query<AuthUserAction>(sql, new
		{
			dateFrom = request.DateFrom,
			dateTo = request.DateTo,
			like = "%" + request.Query + "%"
		});
	}

	public int GetListCount(AuthUserActionsConditions request)
	{
		ArgumentNullException.ThrowIfNull(request, "request");
		List<string> conditions = GetConditions(request);
		// Uses the same joins and conditions as GetList so the total matches the paged rows;
		// actions whose user or contact row is missing are kept in both, unless a customer filter
		// leaves out those without a user.
		string sql = "SELECT Count(*)\tFROM public.\"AuthUserActions\" aa  LEFT JOIN public.\"Users\" u ON u.\"Id\" = aa.\"UserId\"  LEFT JOIN public.\"Contacts\" c ON c.\"Id\" = u.\"ContactId\" " + SqlHelper.GetWhere(conditions, " AND ");
		using IDbConnection dbConnection = GetConnection();
		return dbConnection.QuerySingle<int>(sql, new
		{
			dateFrom = request.DateFrom,
			dateTo = request.DateTo,
			like = "%" + request.Query + "%"
		});
	}

	/// <summary>
	/// Each filter that is present adds one fragment, and the callers join them with AND. The text
	/// query matches the user name, contact phone or email case-insensitively anywhere in the
	/// value; for example, Query "ann" is sent as "%ann%".
	/// </summary>
	private static List<string> GetConditions(AuthUserActionsConditions request)
	{
		List<string> list = new List<string>();
		if (!string.IsNullOrEmpty(request.Query))
		{
			list.Add("(u.\"Name\" ILIKE :like OR c.\"PhoneNumber\"  ILIKE :like OR c.\"Email\" ILIKE :like)");
		}
		if (request.Types.FastAny())
		{
			list.Add("aa.\"AuthActionType\" IN (" + string.Join(",", request.Types.Select((AuthActionType x) => (int)x)) + ")");
		}
		if (request.UserIds.FastAny())
		{
			list.Add("aa.\"UserId\" IN (" + string.Join(",", request.UserIds) + ")");
		}
		if (request.DateFrom.HasValue)
		{
			// Both date bounds are exclusive, so an action dated exactly at DateFrom or DateTo is
			// left out.
			list.Add("aa.\"Date\" > :dateFrom");
		}
		if (request.DateTo.HasValue)
		{
			list.Add("aa.\"Date\" < :dateTo");
		}
		if (request.CustomerIds.FastAny())
		{
			// Customer ids are formatted with the invariant culture so the IN list holds plain
			// digits whatever the current culture.
			list.Add("u.\"CustomerId\" IN (" + request.CustomerIds.ToInJoin((int x) => x.ToString(CultureInfo.InvariantCulture)) + ")");
		}
		return list;
	}
}
