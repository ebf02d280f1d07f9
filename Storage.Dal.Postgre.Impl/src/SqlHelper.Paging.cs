using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Dal.Postgre.Impl;

public static partial class SqlHelper
{
	/// <summary>
	/// Runs a paged query: <paramref name="query"/> holds a {0} placeholder that takes
	/// <paramref name="columns"/> for the page and COUNT(*) over the same rows for the total.
	/// </summary>
	public static EnumerablePaging<T> ExecPaging<T>(QueryPaging paging, string columns, string query,
		IDbConnection connection, object parameters)
	{
		ArgumentNullException.ThrowIfNull(connection);
		var offset = paging?.Offset ?? 0;
		// QueryPaging itself keeps the page size in 1..100; an unset page size reads as the default 20.
		var pageSize = paging is { PageSize: > 0 } ? paging.PageSize : 20;

		var countParameters = new DynamicParameters(parameters);
		// The count runs over the page query as a subquery, so WHERE and joins stay the same.
		var totalCount = connection.ExecuteScalar<long>(
			$"SELECT COUNT(*) FROM ({string.Format(query, columns)}) AS paged_rows", countParameters);

		var pageParameters = new DynamicParameters(parameters);
		pageParameters.Add("pagingOffset", offset);
		pageParameters.Add("pagingLimit", pageSize);
		var data = connection.Query<T>(
			string.Format(query, columns) + " LIMIT :pagingLimit OFFSET :pagingOffset", pageParameters).ToList();

		return new EnumerablePaging<T>
		{
			TotalCount = totalCount,
			Data = data
		};
	}
}
