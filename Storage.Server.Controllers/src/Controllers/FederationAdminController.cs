/*
 * Exposes an HTTP API for managing federation branch servers, the exchange file and background
 * branch sync tasks, each scoped to the customer given by customerId. Most actions first call
 * EnsureCustomerAccess, which throws ApiException with NotAcceptable when the current user lacks
 * rights, and then delegate to IFederationAdminService. Sync stores a UserTask and then publishes
 * a bus message carrying that task's Id. Its JSON payload holds the customer and full flag. The
 * task listing, lookup and clearing actions read that payload back through ReadSyncData to filter
 * by customer, and map results with ToSyncTaskDto.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Federation;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Управление филиалами ФС. Скоуп — заказчик из параметра customerId.
/// </summary>
[Authorize]
[RequiresPermission(new[] { "filials.federation.management" })]
[Route("api/v1/Federation")]
public sealed class FederationAdminController : BaseController
{
  // Performs the server create, read, update and delete work, plus the export tree, scope preview,
  // export, import and resync.
  private readonly IFederationAdminService _adminService;
  // Decides whether the current user may act for a customer; it is consulted only through
  // EnsureCustomerAccess.
  private readonly ICustomerScopeAccessService _customerScopeAccessService;
  // Holds the UserTask records that track each sync run, keyed by user.
  private readonly ITaskRepository _taskRepository;
  // Publishes FederationSyncMessage for background processing of a sync.
  private readonly ISingleRmqBus _singleRmqBus;

  public FederationAdminController(
    IFederationAdminService adminService,
    ICustomerScopeAccessService customerScopeAccessService,
    ITaskRepository taskRepository,
    ISingleRmqBus singleRmqBus)
  {
    _adminService = adminService;
    _customerScopeAccessService = customerScopeAccessService;
    _taskRepository = taskRepository;
    _singleRmqBus = singleRmqBus;
  }

  [HttpGet]
  [Route("Servers")]
  public async Task<IActionResult> GetServers([FromQuery] int customerId, CancellationToken cancellationToken)
  {
    // The access check runs before any service call, so a user without rights gets NotAcceptable
    // and no data is read.
    EnsureCustomerAccess(customerId);

    IReadOnlyList<FederationServerAdminDto> result = await _adminService.GetServersAsync(customerId, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  [HttpPost]
  [Route("Servers")]
  public async Task<IActionResult> CreateServer([FromQuery] int customerId, [FromBody] FederationServerEditDto dto, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    FederationServerAdminDto result = await _adminService.CreateServerAsync(customerId, dto, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  [HttpPut]
  [Route("Servers/{id}")]
  public async Task<IActionResult> UpdateServer(long id, [FromQuery] int customerId, [FromBody] FederationServerEditDto dto, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    // Both the route id and customerId go to the service; success returns an empty 200.
    await _adminService.UpdateServerAsync(id, customerId, dto, cancellationToken).ConfigureAwait(false);

    return Ok();
  }

  [HttpDelete]
  [Route("Servers/{id}")]
  public async Task<IActionResult> DeleteServer(long id, [FromQuery] int customerId, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    await _adminService.DeleteServerAsync(id, customerId, cancellationToken).ConfigureAwait(false);

    return Ok();
  }

  [HttpGet]
  [Route("ExportTree")]
  public async Task<IActionResult> GetExportTree([FromQuery] int customerId, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    IReadOnlyList<FederationCustomerNodeDto> result = await _adminService.GetExportTreeAsync(customerId, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  [HttpPost]
  [Route("ExportScopePreview")]
  public async Task<IActionResult> GetExportScopePreview([FromQuery] int customerId, [FromBody] FederationServerEditDto dto, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    // A scope list is passed only when dto is non-null and ExportAll is explicitly false, falling
    // back to an empty list if ExportScope is null; otherwise null is passed. Example:
    // {ExportAll:false, ExportScope:null} gives an empty list, {ExportAll:true} gives null.
    var scope = dto?.ExportAll == false
      ? dto.ExportScope ?? new List<FederationExportScopeItemDto>(0)
      : null;

    var result = await _adminService.GetExportScopePreviewAsync(customerId, scope, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  [HttpGet]
  [Route("Self")]
  public async Task<IActionResult> GetSelf([FromQuery] int customerId, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    FederationSelfDto result = await _adminService.GetSelfAsync(customerId, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  [HttpPut]
  [Route("Self")]
  public async Task<IActionResult> UpdateSelf([FromQuery] int customerId, [FromBody] FederationSelfEditDto dto, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    await _adminService.UpdateSelfAsync(customerId, dto, cancellationToken).ConfigureAwait(false);

    return Ok();
  }

  /// <summary>
  /// Файл обмена «Данные архива» — JSON.
  /// </summary>
  [HttpGet]
  [Route("Export")]
  public async Task<IActionResult> Export([FromQuery] int customerId, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    FederationExportDto result = await _adminService.GetExportAsync(customerId, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  /// <summary>
  /// Импорт файла обмена — добавляет сервер.
  /// </summary>
  [HttpPost]
  [Route("Import")]
  public async Task<IActionResult> Import([FromQuery] int customerId, [FromBody] FederationExportDto dto, CancellationToken cancellationToken)
  {
    EnsureCustomerAccess(customerId);

    FederationServerAdminDto result = await _adminService.ImportServerAsync(customerId, dto, cancellationToken).ConfigureAwait(false);

    return Ok(result);
  }

  /// <summary>
  /// Перевыгрузка своих данных (кнопка «Перевыгрузить»). Возвращает число строк.
  /// </summary>
  [HttpPost]
  [Route("Resync")]
  public async Task<IActionResult> Resync(CancellationToken cancellationToken)
  {
    // Takes no customerId; the row count comes back wrapped as {"rows": n}.
    int rows = await _adminService.ResyncOwnDataAsync(cancellationToken).ConfigureAwait(false);
    return Ok(new { rows });
  }

  /// <summary>Запуск фоновой синхронизации филиалов.
  /// Возвращает identifier задачи.</summary>
  [HttpPost]
  [Route("Sync")]
  public IActionResult Sync([FromQuery] int customerId, [FromQuery] bool full = false)
  {
    EnsureCustomerAccess(customerId);

    // The task is saved first so that its Id exists for the message below. The payload records
    // customerId and full so that later listing and lookup can filter by customer.
    UserTask task = _taskRepository.Save(new UserTask
    {
      Type = UserTaskType.FederationSync,
      Status = UserTaskStatus.Register,
      UserId = CurrentUser.Id,
      OwnerId = CurrentUser.Id,
      Percent = 0,
      Json = JsonConvert.SerializeObject(new FederationSyncTaskData
      {
        CustomerId = customerId,
        Full = full
      })
    });

    // Published only after Save returns; if saving throws, no message is sent.
    _singleRmqBus.Publish(new FederationSyncMessage
    {
      TaskId = task.Id,
      CustomerId = customerId,
      Full = full
    });

    // The client can poll SyncTasks/{id} with this identifier.
    return Ok(new { identifier = task.Id });
  }

  /// <summary>Список последних задач синхронизации филиалов.</summary>
  [HttpGet]
  [Route("SyncTasks")]
  public IActionResult GetSyncTasks([FromQuery] int customerId, [FromQuery] int limit = 20)
  {
    EnsureCustomerAccess(customerId);

    // Out-of-range limits fall back to 20. Example: 0 or 150 becomes 20, while 50 stays 50.
    limit = limit <= 0 || limit > 100 ? 20 : limit;

    // Reads five times the limit because tasks of other customers are skipped below. Example:
    // limit 20 reads up to 100 tasks, and the result can still hold fewer than 20.
    List<UserTask> tasks = _taskRepository.GetRecent(CurrentUser.Id, UserTaskType.FederationSync, limit * 5);

    List<FederationSyncTaskDto> result = new List<FederationSyncTaskDto>(limit);

    foreach (UserTask task in tasks)
    {
      // A null payload, from empty or malformed Json, passes the customer filter, so such tasks
      // are listed.
      FederationSyncTaskData data = ReadSyncData(task.Json);

      // Задачи чужого заказчика — не показываем.
      if (data != null && data.CustomerId != customerId)
      {
        continue;
      }

      result.Add(ToSyncTaskDto(task, data));

      // Stops as soon as the limit is reached, keeping the order returned by GetRecent.
      if (result.Count >= limit)
      {
        break;
      }
    }

    return Ok(result);
  }

  /// <summary>Одна задача синхронизации по identifier.</summary>
  [HttpGet]
  [Route("SyncTasks/{id:long}")]
  public IActionResult GetSyncTask(long id)
  {
    // The lookup includes the current user's id, so a task owned by another user is not returned.
    UserTask task = _taskRepository.Get(CurrentUser.Id, id);

    if (task == null || task.Type != UserTaskType.FederationSync)
    {
      // A missing task and a task of another type both yield the same NotFound.
      throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound, $"Federation sync task not found {id}");
    }

    FederationSyncTaskData data = ReadSyncData(task.Json);

    // The customer is known only from the payload, so access is checked only when the payload can
    // be read.
    if (data != null)
    {
      EnsureCustomerAccess(data.CustomerId);
    }

    return Ok(ToSyncTaskDto(task, data));
  }

  /// <summary>Удаление завершённых задач синхронизации заказчика.</summary>
  [HttpDelete]
  [Route("SyncTasks")]
  public IActionResult ClearSyncTasks([FromQuery] int customerId)
  {
    EnsureCustomerAccess(customerId);

    // Collects up to 10000 recent sync tasks that are not active and belong to this customer or
    // have an unreadable payload.
    List<long> ids = _taskRepository.GetRecent(CurrentUser.Id, UserTaskType.FederationSync, 10000)
      .Where(task => !task.IsActive())
      .Where(task =>
      {
        FederationSyncTaskData data = ReadSyncData(task.Json);
        return data == null || data.CustomerId == customerId;
      })
      .Select(task => task.Id)
      .ToList();

    // The repository gets the user, type and id list and returns how many rows it deleted, sent
    // back as {"deleted": n}.
    int deleted = _taskRepository.DeleteFinished(CurrentUser.Id, UserTaskType.FederationSync, ids);

    return Ok(new { deleted });
  }

  // Copies the task fields and takes Progress, StartedAt and FinishedAt from the payload, or null
  // without one. Full defaults to false, and CreatedAt is only marked as UTC without converting
  // the value.
  private static FederationSyncTaskDto ToSyncTaskDto(UserTask task, FederationSyncTaskData data)
  {
    return new FederationSyncTaskDto
    {
      Id = task.Id,
      Status = (int)task.Status,
      Percent = task.Percent,
      Message = task.Message,
      Progress = data?.Progress,
      Full = data?.Full ?? false,
      CreatedAt = task.Timestamp.HasValue ? DateTime.SpecifyKind(task.Timestamp.Value, DateTimeKind.Utc) : null,
      StartedAt = data?.StartedAt,
      FinishedAt = data?.FinishedAt
    };
  }

  // Returns null instead of throwing for blank or malformed JSON, so one bad record does not fail
  // a whole listing.
  private static FederationSyncTaskData ReadSyncData(string json)
  {
    if (string.IsNullOrWhiteSpace(json))
    {
      return null;
    }

    try
    {
      return JsonConvert.DeserializeObject<FederationSyncTaskData>(json);
    }
    catch (JsonException)
    {
      return null;
    }
  }

  // Guard shared by the customer-scoped actions: it turns a denied scope check into ApiException
  // with NotAcceptable and message "NoRights".
  private void EnsureCustomerAccess(int customerId)
  {
    if (!_customerScopeAccessService.HasAccess(CurrentUser, customerId))
    {
      throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, "NoRights");
    }
  }
}
