/*
 * Starts background export jobs by publishing bus messages that a separate consumer handles. Most
 * endpoints first save a UserTask in Register status and put its Id in the message, so the
 * consumer and the caller can track the same task. Each message gets a fresh Guid and carries the
 * current user. Access requires the "users.create" permission.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [RequiresPermission("users.create")]
    [Route("api/v1/[controller]")]
    public class ExportFromCsController : BaseController
    {
        private readonly ISimpleBus _simpleBus;
        private readonly ITaskRepository _taskRepository;

        public ExportFromCsController(ISimpleBus simpleBus, ITaskRepository taskRepository)
        {
            _simpleBus = simpleBus;
            _taskRepository = taskRepository;
        }

        [HttpGet]
        [Route("Start")]
        public IActionResult Start()
        {
            // The task is saved before publishing because the message needs the persisted task Id.
            var task = SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser,
                TaskId = task.Id
            });

            return Ok(task);
        }

        private UserTask SaveTask()
        {
            return _taskRepository.Save(new UserTask
            {
                OwnerId = CurrentUser.Id,
                Status = UserTaskStatus.Register,
                UserId = CurrentUser.Id,
                Type = UserTaskType.StartExportFromCs
            });
        }

        [HttpGet]
        [Route("StartSingleUser")]
        public bool StartSingleUser(string userId, bool onlyFiles = false)
        {
            // An empty userId returns false before any task is saved or message sent; otherwise
            // true, without the task.
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            var task = SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                OnlyFiles = onlyFiles,
                User = CurrentUser,
                CsUserId = userId,
                TaskId = task.Id
            });

            return true;
        }

        [HttpGet]
        [Route("StartCalendar")]
        public IActionResult StartCalendar(string userId = null)
        {
            // userId is optional here; null is passed through as CsUserId instead of being
            // rejected.
            var task = SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser,
                CalendarOnly = true,
                CsUserId = userId,
                TaskId = task.Id
            });

            return Ok(task);
        }

        [HttpGet]
        [Route("StartCalendarSingleUser")]
        public IActionResult StartCalendarSingleUser(string userId = null)
        {
            // Same flow as StartCalendar, but an empty userId yields Ok(false) with no task
            // created.
            if (string.IsNullOrEmpty(userId))
            {
                return Ok(false);
            }

            var task = SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser,
                CalendarOnly = true,
                CsUserId = userId,
                TaskId = task.Id
            });

            return Ok(task);
        }

        [HttpGet]
        [Route("StartMail")]
        public bool StartMail()
        {
            // Publishes a different message type with no task record, so nothing is returned for
            // tracking.
            _simpleBus.Publish(new EmailStatusExportDataFromCsMessage
            {
                CalendarOnly = true
            });

            return true;
        }
    }
}
