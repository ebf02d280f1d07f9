/*
 * Serves a user's background tasks and the files they generated. Signed-in callers are matched to
 * tasks by user id. Anonymous callers, allowed only on Download and Get, are matched by a device
 * uid from GetOrAddDevice. Save and UpdateStatus pass through CheckRights, which confirms that an
 * existing task id belongs to the current user before the task is written through ITaskRepository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;


namespace Storage.Server.Controllers.Controllers;

[Authorize]
[Route("api/v1/[controller]")]
public class
    UserTaskController : BaseController
{
    private readonly ITaskRepository _taskRepository;
    private readonly IFileService _fileService;

    /// <summary>
    /// Ctor
    /// </summary>
    public UserTaskController(ITaskRepository taskRepository, IFileService fileService)
    {
        _taskRepository = taskRepository;
        _fileService = fileService;
    }

    /// <summary>
    /// Downloads file, linked as generated
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [Route("Download")]
    public async Task<IActionResult> Download(long id)
    {
        UserTask? userTask = null;
        User? user = CurrentUser;
        // The device uid is fetched before the branch, but only the anonymous path uses it.
        string deviceUid = GetOrAddDevice();
        if (user != null)
        {
            userTask = _taskRepository.Get(user.Id, id);
        }
        else
        {
            userTask = _taskRepository.GetByDeviceUid(deviceUid, id).FirstOrDefault();
        }

        if (userTask == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"User task not found {id}");
        }
        // Links are looked up by the task's own owner rather than by the caller, and only the
        // first link is used when several exist.
        var linked = _taskRepository.GetLinks(id: id, userId: userTask.OwnerId).FirstOrDefault();
        if (linked == null)
        {
            return StatusCode(404, "File does not found");
        }

        var result = await _fileService.GetAsync(linked.FileId, Request.HttpContext.RequestAborted)
            .ConfigureAwait(false);
        // The service may return null or a null stream; either case falls through to the 404
        // below.
        var stream = result?.Item1;
        var file = result?.Item2;
        if (stream == null)
        {
            return StatusCode(404, "Stream is null");
        }

        var attach = true;
        var ctx = GetApiContext();
        // string.Contains is ordinal and case-sensitive here, so only the exact substring
        // "Firefox" turns off attachment mode.
        if (!string.IsNullOrEmpty(ctx.UserAgent) && ctx.UserAgent.Contains("Firefox"))
        {
            attach = false; // to show PDF
        }
        // file is dereferenced without a check, so a non-null stream is relied on to come with
        // file metadata.
        return new FileStreamResultLocal(stream, file!.MimeType, attach) { FileDownloadName = file!.Name };
    }

    [AllowAnonymous]
    [HttpGet,Route("")]
    public IActionResult Get(UserTaskStatus? status = null, long? id = null)
    {
        // Starting from an empty list means an anonymous caller who gives neither id nor status
        // gets [] back.
        var tasks = new List<UserTask>(0);
        var user = CurrentUser;
        if (user != null)
        {
            var userId = user.Id;
            if (id.HasValue)
            {
                var task = _taskRepository.Get(userId, id.Value);
                if (task == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"User task not found {id}");
                }
                // Json is cleared on every task this action returns, so the payload never reaches
                // the client.
                task.Json = null;
                return Ok(task);
            }
            if (status != null)
            {
                tasks = _taskRepository.Get(userId, status.Value);
            }
            else
            {
                // With no status filter, a signed-in user gets only active tasks; All lists every
                // task.
                tasks = _taskRepository.GetActive(userId);
            }
        }
        else
        {
            var deviceUid = GetOrAddDevice();
            if (id.HasValue)
            {
                var task = _taskRepository.GetByDeviceUid(deviceUid, id.Value).FirstOrDefault();
                if (task == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"User task not found {id}");
                }
                task.Json = null;
                return Ok(task);
            }
            if (status != null)
            {
                tasks = _taskRepository.GetByDeviceUid(deviceUid, status: status);
            }
        }
        tasks.ForEach(x => x.Json = null);
        return Ok(tasks);
    }

    /// <summary>
    /// Creates user task
    /// </summary>
    /// <param name="task">User Task</param>    
    [HttpPost,Authorize,Route("")]
    public IActionResult Save([FromBody] UserTask task)
    {
        if (task == null)
        {
            return BadRequest();
        }

        // Only RecognitionDocument tasks can be saved; any other type is rejected with 400.
        if (task.Type != UserTaskType.RecognitionDocument)
            throw new ApiException(ApiStatusCode.BadRequest, $"Unsupported task type {task.Type}");

        var taskId = task.Id;
        // An id of zero or less skips the ownership lookup, while a positive id must match a task
        // of this user, else 406.
        CheckRights(taskId, CurrentUser);
        // Any owner sent in the body is replaced by the caller's id.
        task.OwnerId = CurrentUser.Id;
        var newTask = _taskRepository.Save(task);
        return Ok(newTask);
    }

    /// <summary>
    /// Returns the stored task for a positive id owned by the user, or null when the id is not
    /// positive.
    /// </summary>
    private UserTask? CheckRights(long taskId, User user)
    {
        UserTask? oldTask = null;
        if (taskId > 0)
        {
            oldTask = _taskRepository.Get(user.Id, taskId);
            if (oldTask == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to task {taskId}");
            }
        }
        return oldTask;
    }
    
    /// <summary>
    /// Updates user task status
    /// </summary>
    /// <param name="taskId">Task ID</param>
    /// <param name="status">Desired tesk status</param>
    [HttpPut, Authorize, Route("")]
    public IActionResult UpdateStatus(long taskId, UserTaskStatus status)
    {
        // Rejecting ids of zero or less guarantees that CheckRights performs the lookup and
        // returns a task or throws, which makes the ! on the next line hold.
        if (taskId <= 0)
        {
            return BadRequest();
        }
        var oldTask = CheckRights(taskId, CurrentUser)!;
        oldTask.Status = status;
        var task = _taskRepository.Save(oldTask);
        return Ok(task);
    }

    /// <summary>
    /// Gets all user tasks
    /// </summary>
    /// <param name="type">User task type</param>
    /// <param name="parentId">User task parent id</param>
    [Authorize]
    [HttpGet,Route("All")]
    public IActionResult All(UserTaskType? type = null, long? parentId = null)
    {
        var tasks = _taskRepository.GetAll(CurrentUser.Id, type, parentId);
        return Ok(tasks);
    }
}
