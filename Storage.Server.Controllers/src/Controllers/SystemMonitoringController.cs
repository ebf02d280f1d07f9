/*
 * Backs the super-admin system monitoring API: each action first calls EnsureSuperAdmin, and only
 * then reads OS, service, disk and queue data from ISystemMonitoringService or index statuses from
 * ISearchIndexMonitoringService. Queue listing forwards its filter parameters as a
 * SystemQueueQuery. Purging validates the queue name, passes the caller's login with the request,
 * and turns an unpurged result into 404. Failures are reported by throwing ApiException with a
 * status code rather than by returning action results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.SystemMonitoring;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Контроллер раздела «Системный мониторинг».
    ///
    /// Эндпоинты доступны только супер-администратору и возвращают агрегированные
    /// данные о состоянии инфраструктуры: ОС, сервисы, диски,
    /// поисковые индексы и очереди задач с
    /// возможностью ручной очистки отдельных очередей.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public sealed class SystemMonitoringController : BaseController
    {
        private readonly ISystemMonitoringService _service;
        private readonly ISearchIndexMonitoringService _searchIndexService;

        public SystemMonitoringController(ISystemMonitoringService service, ISearchIndexMonitoringService searchIndexService)
        {
            _service = service;
            _searchIndexService = searchIndexService;
        }

        [HttpGet]
        [Route("Indexes")]
        public Task<IReadOnlyList<SearchIndexStatus>> GetIndexes(CancellationToken cancellationToken)
        {
            EnsureSuperAdmin();
            // GetStatuses is synchronous, so it runs on a thread-pool task; the token only keeps
            // the task from starting if it is already cancelled and does not interrupt a running
            // call.
            return Task.Run(() => _searchIndexService.GetStatuses(), cancellationToken);
        }

        [HttpGet]
        [Route("Os")]
        public SystemOsInfo GetOs()
        {
            EnsureSuperAdmin();
            return _service.GetOs();
        }

        [HttpGet]
        [Route("Services")]
        public Task<IReadOnlyList<SystemServiceStatus>> GetServices(CancellationToken cancellationToken)
        {
            EnsureSuperAdmin();
            return _service.GetServicesAsync(cancellationToken);
        }

        [HttpGet]
        [Route("Disks")]
        public IReadOnlyList<SystemDiskInfo> GetDisks()
        {
            EnsureSuperAdmin();
            return _service.GetDisks();
        }

        [HttpGet]
        [Route("Queues")]
        public Task<IReadOnlyList<SystemQueueInfo>> GetQueues(
            [FromQuery] int top = 50,
            [FromQuery] string nameContains = null,
            [FromQuery] bool onlyNotEmpty = false,
            CancellationToken cancellationToken = default)
        {
            EnsureSuperAdmin();
            // Query values are forwarded unchecked; with no parameters the query asks for the top
            // 50 queues with any name, empty ones included.
            return _service.GetQueuesAsync(new SystemQueueQuery
            {
                Top = top,
                NameContains = nameContains,
                OnlyNotEmpty = onlyNotEmpty
            }, cancellationToken);
        }

        [HttpPost]
        [Route("Queues/Purge")]
        public async Task<SystemQueuePurgeResult> PurgeQueue([FromBody] SystemQueuePurgeRequest request,
            CancellationToken cancellationToken)
        {
            EnsureSuperAdmin();

            // A null body and a blank or whitespace name both give 400 before the service is
            // called.
            if (string.IsNullOrWhiteSpace(request?.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Queue name is required");
            }

            // The caller's login is passed alongside the queue name, and ConfigureAwait(false)
            // lets the continuation run without the captured context.
            var result = await _service.PurgeQueueAsync(request.Name, CurrentUser.Login, cancellationToken)
                .ConfigureAwait(false);
            // IsPurged false is reported as 404 with the message that the queue is not monitored,
            // so the result is returned only on success.
            if (!result.IsPurged)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Queue is not monitored");
            }
            return result;
        }

        /// <summary>
        /// System monitoring – супер-админский раздел. Поэтому перед любым обращением
        /// к сервису проверяем текущего пользователя. Бросаем 406 (NotAcceptable),
        /// как принято в остальных супер-админских контроллерах.
        /// </summary>
        private void EnsureSuperAdmin()
        {
            // Comparing with != true also rejects a null CurrentUser, because the null-conditional
            // call then yields null.
            if (CurrentUser?.IsSuperAdmin() != true)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Only super administrator can call");
            }
        }
    }
}
