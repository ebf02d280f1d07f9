/*
 * Accepts a request to build a PST archive from a set of email folders and queues it as a
 * background user task. It answers immediately with the new task's id and does not wait for the
 * archive to be produced.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Models.Email;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;

namespace Storage.Server.Controllers.Controllers.Emails
{
    /// <summary>
    /// Представляет контроллер для экспорта сообщений электронной почты.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public sealed class EmailExportController : BaseController
    {
        private readonly IEmailExportService _emailExportService;

        public EmailExportController(IEmailExportService emailExportService)
        {
            _emailExportService = emailExportService;
        }

        /// <summary>
        /// Ставит в очередь задачу формирования PST-архива сообщений из переданного набора папок.
        /// </summary>
        /// <param name="request">
        /// Запрос на формирование PST-архива,
        /// содержащий идентификаторы папок и флаг добавления вложений.
        /// </param>
        /// <returns>
        /// Возвращает объект <see cref="UserTaskResponseModel"/> с идентификатором созданной задачи.
        /// </returns>
        /// <remarks>
        /// Метод ставит задачу экспорта в очередь от имени текущего пользователя системы.
        /// Идентификатор задачи возвращается клиенту со статусом <c>200 OK</c>.
        /// </remarks>
        [HttpPost]
        [Route("Pst")]
        public IActionResult ExportPst([FromBody] ExportPstArchiveRequest request)
        {
            // The current user is handed to the service so that the queued task runs on that
            // user's behalf, and the returned task's Id is the only value sent back.
            var task = _emailExportService.EnqueuePstExport(CurrentUser, request);

            return Ok(new UserTaskResponseModel
            {
                TaskId = task.Id
            });
        }
    }
}
