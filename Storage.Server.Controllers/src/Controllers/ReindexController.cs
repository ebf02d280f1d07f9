/*
 * Lets callers who hold the storage management permission start a full reindex of emails, contacts
 * or documents by publishing a message on the RabbitMQ bus; no indexing happens in the controller
 * itself. Each action publishes only for super admins and always answers true.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// API для индексации сущностей
    /// </summary>
    [Route("api/v1/[controller]")]
    [Authorize]
    [RequiresPermission("settings.storage.management")]
    public sealed class ReindexController : BaseController
    {
        private readonly ISingleRmqBus _singleRmqBus;

        /// <summary>
        /// Конструктор
        /// </summary>
        public ReindexController(ISingleRmqBus singleRmqBus)
        {
            _singleRmqBus = singleRmqBus;
        }

        /// <summary>
        /// Почтовые сообщения
        /// </summary>
        [HttpGet]
        [Route("Email")]
        public IActionResult ReindexEmail()
        {
            // DropOld is set on the message. Source records the requesting login; for example,
            // login "admin" gives "From api admin".
            if (CurrentUser.IsSuperAdmin())
                _singleRmqBus.Publish(new ReindexEmailMessage { DropOld = true, Source = "From api " + CurrentUser.Login });
            // Returned whether or not a message was published, so the response does not show that
            // a reindex was queued.
            return Ok(true);
        }

        /// <summary>
        /// Контакты
        /// </summary>
        [HttpGet]
        [Route("Contact")]
        public IActionResult ReindexContact()
        {
            // Same pattern as ReindexEmail, but this message carries no Source.
            if (CurrentUser.IsSuperAdmin())
                _singleRmqBus.Publish(new ReindexContactMessage { DropOld = true });
            return Ok(true);
        }

        /// <summary>
        /// Документы
        /// </summary>
        [HttpGet]
        [Route("Documents")]
        public IActionResult ReindexDocuments()
        {
            if (CurrentUser.IsSuperAdmin())
                _singleRmqBus.Publish(new ReindexDocumentsMessage { DropOld = true });
            return Ok(true);
        }
    }
}
