/*
 * Lists task ids together with one nullable status value.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class TaskMassChangeStatusRequest
{
	public List<long> Ids { get; set; }

	public long? Status { get; set; }
}
