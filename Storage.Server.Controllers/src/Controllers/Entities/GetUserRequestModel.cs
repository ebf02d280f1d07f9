/*
 * Request bodies that select users either by a list of ids or by a query string.
 */
using Microsoft.AspNetCore.Html;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class GetUserRequestModel
{
	public List<long> Ids { get; set; }
}

public sealed class GetUserRequestByQueryModel
{
	public string Query { get; set; }
}
