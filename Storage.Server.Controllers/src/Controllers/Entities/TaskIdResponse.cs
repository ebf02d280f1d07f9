/*
 * Response that holds only the TaskId long value.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class TaskIdResponse
{
	public long TaskId { get; set; }
}
