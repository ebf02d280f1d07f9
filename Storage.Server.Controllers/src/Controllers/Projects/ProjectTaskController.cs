/*
 * Exposes authorized HTTP endpoints for reading, saving, exporting and deleting project tasks and
 * their types, activities, attribute values and statuses. Each action does only light checks at
 * the edge, such as null bodies, id and state ranges, and sanitizing of free text. It then stamps
 * the request with the current user and hands it to the project service, which does the real work.
 * The controller keeps no state beyond its two injected services, and its actions read CurrentUser
 * from the base controller. Several actions share a method name and are told apart by route and
 * HTTP verb.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Controllers.Controllers.Projects;

[Authorize]
[Route("api/v1/[controller]")]
public class ProjectTaskController : BaseController2
{
	/// <summary>
	/// Holds all task, type, activity, attribute and export logic; the actions delegate to it.
	/// </summary>
	private readonly IProjectService _projectService;
	/// <summary>
	/// Cleans user-supplied titles and descriptions before they reach the service.
	/// </summary>
	private readonly IXssProtectionService _xssProtectionService;

	public ProjectTaskController(IProjectService projectService, IXssProtectionService xssProtectionService)
	{
		_projectService = projectService;
		_xssProtectionService = xssProtectionService;
	}

	[HttpPut, Route("ChangeState")]
	public IActionResult ChangeState(long id, ProjectState state)
	{
		// Only New, InProgress and Done are accepted here. Any other state, Review included, or a
		// non-positive id is rejected before the service is called.
		if (id <= 0 || state is not (ProjectState.New or ProjectState.InProgress or ProjectState.Done))
		{
			return BadRequest("Incorrect task id or state");
		}

		// The service takes a list, so the single id is wrapped in one.
		_projectService.ChangeTaskState(new List<long> { id }, CurrentUser, state);
		return Ok();
	}

	[HttpPost, Route("Items")]
	public async Task<IActionResult> Items([FromBody] GetProjectTaskRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		// The user is set on the server and overwrites whatever the client sent in the body.
		request.User = CurrentUser;
		var tasks = await _projectService.GetAsync(request, true).ConfigureAwait(false);

		return Ok(tasks);
	}

	[HttpGet, Route("ExportImmediately")]
	public IActionResult ExportImmediately(long? id = null, string? key = null, bool isShort = true)
	{
		// Either id or key may identify the task, and the service picks which one to use.
		// IsImmediately is set to true here, while the ExportCurrentTask action leaves it unset.
		var request = new ExportProjectTaskRequest
		{
			User = CurrentUser,
			Id = id,
			Key = key,
			IsImmediately = true,
			IsShort = isShort
		};

		var result = _projectService.ExportImmediately(request);
		// Applies the base controller's secure policy to the response before the file result is
		// returned.
		AddSecurePolicy();
		// Streams the export as a download named by the service, with range requests enabled so
		// clients can fetch parts of the file.
		return new FileStreamResultLocal(result.Stream, result.MimeType, true)
		{
			FileDownloadName = result.Name,
			EnableRangeProcessing = true
		};
	}

	[HttpPost, Route("Export")]
	public IActionResult Export([FromBody] ExportProjectTasksRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		request.User = CurrentUser;
		var result = _projectService.Export(request);

		return Ok(result);
	}

	/// <summary>
	/// Shares its name with the body-based Export and is told apart by route; it builds a
	/// single-task request from the query id or key.
	/// </summary>
	[HttpPost, Route("ExportCurrentTask")]
	public IActionResult Export(long? id = null, string? key = null)
	{
		var request = new ExportProjectTaskRequest
		{
			User = CurrentUser,
			Id = id,
			Key = key
		};

		var result = _projectService.Export(request);
		return Ok(result);
	}

	[HttpPost, Route("Count")]
	public IActionResult Count([FromBody] GetProjectTaskRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		request.User = CurrentUser;

		// When the client names no states, counting defaults to New, InProgress and Review, so
		// Done tasks are left out.
		if (!request.States.FastAny())
		{
			request.States = new List<ProjectState> { ProjectState.New, ProjectState.InProgress, ProjectState.Review };
		}
		var counts = _projectService.GetCounters(request);

		return Ok(counts);
	}

	[HttpPut, Route("Status")]
	public IActionResult Status(long id, long? status)
	{
		// status is nullable and goes to the service unchanged, so null is passed through.
		_projectService.UpdateTaskStatus(id, status, CurrentUser);

		return Ok();
	}

	[HttpPost, Route("Status")]
	public IActionResult Status([FromBody] TaskMassChangeStatusRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		// Each id gets its own service call. If one call throws, the earlier ids stay updated and
		// the rest are skipped.
		foreach (var id in request.Ids)
		{
			_projectService.UpdateTaskStatus(id, request.Status, CurrentUser);
		}

		return Ok();
	}

	[HttpPut, Route("ChangeOrder")]
	public IActionResult ChangeOrder(long id, long order, long? parentId = null)
	{
		_projectService.UpdateOrder(id, order, parentId, CurrentUser);

		return Ok();
	}

	/// <summary>
	/// Named Status but bound to the MarkAsRead route; it marks the task as read for the current
	/// user.
	/// </summary>
	[HttpPut, Route("MarkAsRead")]
	public IActionResult Status(long id)
	{
		_projectService.MarkAsRead(CurrentUser, id);

		return Ok();
	}

	[HttpGet, Route("Types")]
	public IActionResult Types(long projectId)
	{
		// The single project id is wrapped in a ProjectIdsRequest, and IsDeleted keeps its
		// default.
		var types = _projectService.GetTypesWithHierarchy(new ProjectIdsRequest { Ids = new List<long> { projectId } }, CurrentUser);

		return Ok(types);
	}

	[HttpGet, Route("GetDefaultTypes")]
	public IActionResult GetDefaultTypes()
	{
		return Ok(_projectService.GetDefaultTypes(CurrentUser));
	}

	[HttpPost, Route("Types")]
	public IActionResult Types([FromBody] ProjectMassRequest request)
	{
		if (request == null)
		{
			return BadRequest("Request is null or empty");
		}

		// IsDeleted defaults to false when the client omits it.
		var types = _projectService.GetTypesWithHierarchy(new ProjectIdsRequest { Ids = request.ProjectIds, IsDeleted = request.IsDeleted ?? false }, CurrentUser);
		var grouped = types
			.Where(x => x.ProjectId.HasValue)
			.GroupBy(x => x.ProjectId!.Value);

		// Types with no project id are shared base types. They are materialized once so every
		// group can reuse them.
		var baseTypes = types.Where(x => !x.ProjectId.HasValue)
			.ToArray();

		// Each project gets its own types followed by all base types. For example, project 5 with
		// types A and B plus base type C yields Key 5 with Value [A, B, C]. A project with no
		// types of its own gets no entry.
		var data = grouped
			.Select(group => new { group.Key, Value = group.Concat(baseTypes).ToArray() });
		return Ok(data);
	}

	[HttpPost, Route("Type")]
	public IActionResult SaveType([FromBody] ProjectTaskType request)
	{
		if (request == null)
		{
			return BadRequest();
		}

		// A single type goes through the array overload of Save, and the service's result is
		// returned.
		var model = _projectService.Save(new[] { request }, CurrentUser);

		return Ok(model);
	}

	[HttpPost, Route("SaveType")]
	public IActionResult SaveType([FromBody] ProjectTaskType[] array)
	{
		if (array == null)
		{
			return BadRequest();
		}

		_projectService.Save(array, CurrentUser);

		// Returns the input array, not the value Save returns.
		return Ok(array);
	}
	
	[HttpDelete, Route("Type")]
	public IActionResult DeleteTypes([FromBody] ProjectMassRequest request, long? id = null)
	{
		// A query id is deleted before the body is checked, so a request with an id but no body
		// still deletes that type and returns Ok.
		if (id != null)
			_projectService.DeleteTypes(new List<long> { id.Value }, CurrentUser);

		if (request?.Ids == null)
		{
			return id != null ? Ok() : BadRequest();
		}

		_projectService.DeleteTypes(request.Ids, CurrentUser);

		return Ok();
	}

	[HttpPost, Route("")]
	public IActionResult Save([FromBody] ProjectTaskModel model)
	{
		if (model == null)
		{
			return BadRequest("Empty request");
		}

		var user = CurrentUser;
		// An Id of 0 means a new task, so the author is set to the caller only on create.
		if (model.Id == 0)
		{
			model.AuthorId = user.Id;
		}

		model.Title = _xssProtectionService.Sanitize(model.Title);
		model.Description = _xssProtectionService.Sanitize(model.Description);

		// KeepKey is true only for existing tasks, that is, when Id is not 0.
		model.KeepKey = model.Id != 0;
		var newModel = _projectService.Save(model, user);
		return Ok(newModel);
	}

	[HttpPost, Route("Performers")]
	public IActionResult SaveTaskPerformers([FromBody] ProjectTaskModel model)
	{
		if (model == null)
		{
			return BadRequest("Empty request");
		}

		_projectService.SaveTaskPerformers(model.Id, model.ProjectId, model.Performers, CurrentUser);
		return Ok();
	}

	[HttpPost, Route("Bulk")]
	public IActionResult Save([FromBody] ProjectTaskModel[] models)
	{
		if (models == null)
		{
			return BadRequest("Empty request");
		}

		foreach (var model in models)
		{
			model.Description = _xssProtectionService.Sanitize(model.Description);
			
			// Reuses the single Save action, so each model also gets its title sanitized and its
			// author and KeepKey set. The Ok result is discarded, and an exception ends the loop.
			Save(model);
		}

		// Returns the input models as the loop changed them in place.
		return Ok(models);
	}

	[HttpPost, Route("Copy")]
	public IActionResult Copy([FromBody] CopyTaskRequest model)
	{
		if (model == null)
		{
			return BadRequest("Copy Empty request");
		}

		model.Title = _xssProtectionService.Sanitize(model.Title);
		model.User = CurrentUser;
		_projectService.CopyTasks(model);
		return Ok();
	}

	[HttpPost, Route("Activity")]
	public IActionResult Save([FromBody] ProjectTaskActivity model)
	{
		if (model == null)
		{
			return BadRequest("Activity Empty request");
		}

		model.Description = _xssProtectionService.Sanitize(model.Description);

		var user = CurrentUser;
		// The author is overwritten with the caller for both new and existing activities.
		model.AuthorId = user.Id;
		var newModel = _projectService.Save(model, user);
		return Ok(newModel);
	}

	[HttpDelete, Route("Activity")]
	public IActionResult Save([FromBody] ProjectMassRequest model)
	{
		ArgumentNullException.ThrowIfNull(model);

		var user = CurrentUser;

		var deletedActivities = _projectService.DeleteActivity(model.Ids, user);
		// The service result is projected to Key and Value pairs so it serializes as a list of
		// objects.
		return Ok(deletedActivities.Select(x => new { x.Key, x.Value }).ToList());
	}

	[HttpPost, Route("Activities")]
	public IActionResult Activities([FromBody] ProjectTaskActivityRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		request.User = CurrentUser;
		var models = _projectService.Get(request);
		return Ok(models);
	}

	[HttpPost, Route("Attribute")]
	public IActionResult Save([FromBody] ProjectTaskAttributeValue model)
	{
		ArgumentNullException.ThrowIfNull(model);

		if (model.AttributeId < 1)
		{
			return BadRequest("Attribute can not be zero");
		}

		// Empty or whitespace values are saved as null.
		if (string.IsNullOrWhiteSpace(model.Value))
		{
			model.Value = null;
		}

		var user = CurrentUser;

		var newModel = _projectService.SaveAttributeValue(model, user);
		return Ok(newModel);
	}

	[HttpDelete, Route("Attribute")]
	public IActionResult Delete(long id, long attributeId)
	{
		var user = CurrentUser;

		_projectService.DeleteAttributeFromTask(id, attributeId, user);
		return Ok();
	}

	[HttpGet, Route("")]
	public IActionResult Get(long? id = null, string? key = null, ProjectState[]? states = null, bool includeClosed = true)
	{
		// id takes precedence over key when both are given.
		if (id != null)
		{
			return Ok(_projectService.GetTask(id.Value, CurrentUser, states?.ToList(), includeClosed));
		}

		if (!string.IsNullOrEmpty(key))
		{
			var task = _projectService.GetTask(key, CurrentUser, states?.ToList(), includeClosed);

			// Only the key lookup turns a null result into a NotFound ApiException. The id branch
			// returns whatever the service gives.
			if (task == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, "Task not found key:" + key);
			}

			return Ok(task);
		}

		return BadRequest("Empty id or key");
	}

	[HttpPost, Route("IsStatusOutOfContext")]
	public IActionResult IsStatusOutOfContext([FromBody] CheckTaskToSprintRequest model)
	{
		ArgumentNullException.ThrowIfNull(model);

		var user = CurrentUser;

		var isStatusOutOfContext = _projectService.IsStatusOutOfContext(model.ProjectTaskId, model.ToSprintId, user);
		return Ok(isStatusOutOfContext);
	}

	[HttpDelete, Route("")]
	public IActionResult Delete([FromBody] ProjectMassRequest request, [FromQuery] long id)
	{
		var ids = request?.Ids;
		// A non-empty list in the body wins; otherwise only the query id is deleted.
		if (ids.FastAny())
		{
			_projectService.DeleteTasks(ids, CurrentUser);
		}
		else
		{
			_projectService.DeleteTask(id, CurrentUser, null);
		}

		return Ok();
	}

}
