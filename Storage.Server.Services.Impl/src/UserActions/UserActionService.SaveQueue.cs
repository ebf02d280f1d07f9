using System.Threading;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using UAParser;
using User = Storage.Server.Contracts.Models.User;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
    private const int MaxUserActionPageSize = 100;
    private const int AuditQueueCapacity = 256;
    private const int MaxAuditBatchSize = 100;
    private const int MaxSaveAttempts = 3;

    private readonly IUserActionRepository _userActionRepository;
    private readonly IUserRepository _userRepository;
    private readonly ICustomersService _customersService;
    private readonly Channel<UserActionData[]> _auditQueue;
    private readonly object _enqueueLock = new();
    private readonly SemaphoreSlim _persistenceGate = new(initialCount: 1, maxCount: 1);
    private readonly CancellationTokenSource _forceStop = new();
    private Task? _processingTask;

    // The lists name the actions as this version writes them: a document made (another version's CreateDocument)
    // is AddDocument, UploadFile or CopyDocument, its change (EditDocument) DocumentEdit, RenameDocument or
    // MoveDocument, its recovery RestoreDocument; a folder made (CreateFolder) AddDirectory or CopyDirectory, its
    // change (EditFolder) RenameDirectory or MoveDirectory, its deletion DeleteDirectory.
    private readonly List<int> _documentHistoryTypeActions = new List<int>
    {
        (int)UserActionType.AddDocument,
        (int)UserActionType.UploadFile,
        (int)UserActionType.CopyDocument,
        (int)UserActionType.DocumentEdit,
        (int)UserActionType.RenameDocument,
        (int)UserActionType.MoveDocument,
        (int)UserActionType.EditDocumentCard,
        (int)UserActionType.EditDocumentCardJson,
        (int)UserActionType.EditDocumentCardIos,
        (int)UserActionType.DeleteDocument,
        (int)UserActionType.RestoreDocument,
        (int)UserActionType.DocumentExportExceltoPdf,
        (int)UserActionType.DocumentExportToPdf,
        (int)UserActionType.DocumentExportToZip,
        (int)UserActionType.EditDocumentNotes,
        (int)UserActionType.AddDirectory,
        (int)UserActionType.CopyDirectory,
        (int)UserActionType.RenameDirectory,
        (int)UserActionType.MoveDirectory,
        (int)UserActionType.EditFolderCardJson,
        (int)UserActionType.EditFolderCardIos,
        (int)UserActionType.UpdateDocumentByCurlJson,
        (int)UserActionType.GetDocumentByCurlJson,
        (int)UserActionType.CreateDocumentInternal,
        (int)UserActionType.EditDocumentInternal,
        (int)UserActionType.DocumentUpdateAttribute,
        (int)UserActionType.FolderUpdateAttribute
    };

    private readonly List<int> _directoryHistoryTypeActions = new List<int>()
    {
        (int)UserActionType.DeleteDirectory,
        (int)UserActionType.EditFolderUserTemplateGroups,
        (int)UserActionType.EditFolderUserTemplates,
        (int)UserActionType.EditFolderNotes,
        (int)UserActionType.LinkToApplicationInbox,
        (int)UserActionType.DeleteApplicationFromInbox,

        (int)UserActionType.OnlyCurrent,
        (int)UserActionType.OnlyCurrentAndInner,
        (int)UserActionType.OnlyInner,
        (int)UserActionType.All,

        (int)UserActionType.EditFolderObjectRepresentationCard,
        (int)UserActionType.DeleteFolderObjectRepresentationCard
    };

    private readonly ILogger _logger;
    private readonly IMessageSettingsService _messageSettingsService;

    private readonly Dictionary<string, Dictionary<UserActionType, string>> _actionTypeMessages = new();
    private readonly Dictionary<string, Dictionary<AccessType, string>> _accessTypeLocalized = new();
    private const string _product = "WELMEVIO";

    public UserActionService(IUserActionRepository userActionRepository,
        IUserRepository userRepository,
        ILoggerFactory loggerFactory,
        ICustomersService customersService,
        IMessageSettingsService messageSettingsService,
        Storage.Server.Dal.Files.IDocumentRepository documentRepository)
    {
        _documentRepository = documentRepository;
        _logger = loggerFactory.CreateLogger<UserActionService>();
        _userActionRepository = userActionRepository;
        _userRepository = userRepository;
        _customersService = customersService;
        _messageSettingsService = messageSettingsService;
        _auditQueue = Channel.CreateBounded<UserActionData[]>(new BoundedChannelOptions(AuditQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        InitLocalizations("UserActionMessages.Localization", _actionTypeMessages);
    }

    private void InitLocalizations(string key, Dictionary<string, Dictionary<UserActionType, string>> dic)
    {
        var locales = new List<string>
        {
            CultureConst.Ru,
            CultureConst.En
        };
        foreach (var locale in locales)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start get user actions localizations fro culture {Culture}", locale);
            }

            var localization = _messageSettingsService.GetByKey(key, locale);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Localization {Culture}: {Json}", locale, localization);
            }

            // A locale whose JSON is missing, cannot be parsed or has no types gets no entry at
            // all; keys that are not UserActionType names, in any letter case, are skipped.
            if (!string.IsNullOrEmpty(localization) &&
                JsonHelper.TryParseJson<UserActionLocalizationContainer>(localization, out var container) &&
                container.Types.FastAny())
            {
                var localizationByTypes = new Dictionary<UserActionType, string>();
                foreach (var type in container.Types)
                {
                    if (Enum.TryParse<UserActionType>(type.Key, true, out var parsedType))
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Localization for action type: {UserActionType}  {Value}", parsedType,
                                type.Value);
                        }

                        localizationByTypes[parsedType] = type.Value;
                    }
                }

                dic[locale] = localizationByTypes;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Starting to get access localization");
            }

            var localizationAccessTypes =
                _messageSettingsService.GetByKey("UserActionMessages.AccessLocalization", locale);
            // Access-type texts are loaded per locale on their own, independent of whether the
            // action texts for that locale parsed.
            if (!string.IsNullOrWhiteSpace(localizationAccessTypes) &&
                JsonHelper.TryParseJson<Dictionary<AccessType, string>>(localizationAccessTypes,
                    out var accessTypeDecryption))
            {
                _accessTypeLocalized[locale] = accessTypeDecryption;
            }
        }
    }

    public void Save(List<UserActionData> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list returns without touching the queue.
        if (!items.FastAny())
        {
            return;
        }

        // Items are cloned and their Obj serialized now, so later changes by the caller after Save
        // returns do not reach what gets persisted.
        var queuedItems = items
            .Select(CloneActionForQueue)
            .ToArray();

        // 1. Ждём записи с timeout, без infinite lock и без busy-spin CPU.
        // 2. При переполнении или shutdown выполняем безопасный synchronous fallback.
        lock (_enqueueLock)
        {
            using var timeout = new CancellationTokenSource(EnqueueTimeout);
            try
            {
                // Save is synchronous, so the async write is blocked on; with FullMode Wait it
                // only returns once space frees up, the timeout fires, or the channel is closed.
                _auditQueue.Writer.WriteAsync(queuedItems, timeout.Token)
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning(
                    "Очередь аудита заполнена. Выполняется синхронное сохранение. Count={Count}",
                    queuedItems.Length);
                SaveFallback(queuedItems);
            }
            catch (ChannelClosedException exception)
            {
                _logger.LogWarning(exception,
                    "Очередь аудита уже закрыта. Выполняется синхронное сохранение. Count={Count}",
                    queuedItems.Length);
                SaveFallback(queuedItems);
            }
        }
    }

    private void SaveFallback(UserActionData[] batch)
    {
        // Durability: штатный путь весь остаётся строго последовательным.
        // Если фоновый worker уже сохраняет batch, новый fallback ждёт его завершения,
        // забирает остатки очереди туже одной пачкой и только потом сохраняет свой batch.
        if (!_persistenceGate.Wait(PersistenceGateTimeout))
        {
            LogPermanentlyFailedBatch(
                new TimeoutException("Истёк timeout ожидания последовательного audit pipeline."),
                batch,
                attemptCount: 0);
            return;
        }

        try
        {
            // Items still queued are taken first so that, under the gate, they are saved before
            // this caller's batch and keep their enqueue order.
            var batches = new List<UserActionData[]>();
            while (_auditQueue.Reader.TryRead(out var pendingBatch))
            {
                batches.Add(pendingBatch);
            }

            batches.Add(batch);
            ProcessLogicalBatchesAsync(batches, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // Any failure here is reported against the caller's batch only, even though queued
            // batches drained above were part of the same run.
            LogPermanentlyFailedBatch(exception, batch, MaxSaveAttempts);
        }
        finally
        {
            _persistenceGate.Release();
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The worker runs on _forceStop.Token, not on the start token, so it is stopped only by
        // StopAsync timing out or by Dispose.
        _processingTask ??= Task.Run(() => ProcessQueueAsync(_forceStop.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer lets the worker read what is left and then leave its loop; later
        // Save calls hit ChannelClosedException and use the fallback path.
        _auditQueue.Writer.TryComplete();

        if (_processingTask is null)
        {
            return;
        }

        try
        {
            // The host's token only bounds the wait; when it fires, the worker is cancelled and
            // anything still queued is not saved.
            await _processingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _forceStop.Cancel();
            _logger.LogCritical("Не удалось полностью сохранить очередь аудита в пределах shutdown timeout.");
        }
    }

    public void Dispose()
    {
        // Synchronous IDisposable.Dispose() не имеет ожидания async worker.
        // Поэтому тут только cancel + dispose локальных объектов без полного Join.
        // Нормальная остановка с drain — это StopAsync.
        _forceStop.Cancel();
        _forceStop.Dispose();
        // The gate is disposed only when no worker exists or it has finished, because a running
        // worker may still wait on or release it.
        if (_processingTask?.IsCompleted ?? true)
        {
            _persistenceGate.Dispose();
        }
    }

    private static UserActionData CloneActionForQueue(UserActionData source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clone = source.Clone();
        if (string.IsNullOrEmpty(clone.Json) && clone.Obj is not null)
        {
            clone.Json = JsonConvert.SerializeObject(clone.Obj);
        }

        // Workerу object больше не нужен: он уже сериализован в Json.
        clone.Obj = null;
        return clone;
    }

    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _auditQueue.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The delay lets several Save calls pile up so one pass can merge them into
                // repository batches of up to MaxAuditBatchSize.
                await Task.Delay(AuditBatchDelay, cancellationToken).ConfigureAwait(false);
                // The gate keeps the worker and the synchronous fallback from saving at once;
                // whichever holds it drains everything queued at that moment.
                await _persistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var batches = new List<UserActionData[]>();
                    while (_auditQueue.Reader.TryRead(out var batch))
                    {
                        batches.Add(batch);
                    }

                    await ProcessLogicalBatchesAsync(batches, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _persistenceGate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogCritical("Обработка очереди аудита отменена до завершения drain.");
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "Worker аудита неожиданно завершил работу.");
        }
    }

    private async Task ProcessLogicalBatchesAsync(IEnumerable<UserActionData[]> logicalBatches,
        CancellationToken cancellationToken)
    {
        // Logical batches are regrouped into repository batches of at most 100 items; for example,
        // queued batches of 60, 60 and 30 become saves of 100 and 50.
        var repositoryBatch = new List<UserActionData>(MaxAuditBatchSize);

        foreach (var logicalBatch in logicalBatches)
        {
            foreach (var item in logicalBatch)
            {
                repositoryBatch.Add(item);
                if (repositoryBatch.Count == MaxAuditBatchSize)
                {
                    // A copy is passed because the buffer is cleared and reused straight after.
                    await ProcessBatchSafelyAsync(repositoryBatch.ToArray(), cancellationToken).ConfigureAwait(false);
                    repositoryBatch.Clear();
                }
            }
        }

        if (repositoryBatch.FastAny())
        {
            await ProcessBatchSafelyAsync(repositoryBatch.ToArray(), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ProcessBatchSafelyAsync(UserActionData[] batch, CancellationToken cancellationToken)
    {
        try
        {
            // Failures are logged per repository batch, so one bad batch does not stop the batches
            // that follow it.
            await ProcessBatchAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogPermanentlyFailedBatch(exception, batch, MaxSaveAttempts);
        }
    }

    private async Task ProcessBatchAsync(UserActionData[] batch, CancellationToken cancellationToken)
    {
        foreach (var actionData in batch)
        {
            // TypeCode falls back to the enum name so stored rows always carry a code.
            if (string.IsNullOrEmpty(actionData.TypeCode))
            {
                actionData.TypeCode = actionData.Type.ToString();
            }
        }

        var savedActions = await ExecuteWithRetryAsync(
                () => _userActionRepository.Save(batch.ToList()), batch, "actions", cancellationToken)
            .ConfigureAwait(false);
        // Descriptions are built from actionData.Id, so they are skipped unless the actions
        // themselves were saved.
        if (!savedActions)
        {
            return;
        }

        // Each action gets exactly two descriptions, one Russian and one English.
        var descriptions = new List<UserActionDescription>(capacity: batch.Length * 2);
        foreach (var actionData in batch)
        {
            // Description is cleared before mapping so each locale's text comes from
            // MapActionToView and not from a value already on the item.
            actionData.Description = string.Empty;
            descriptions.Add(new UserActionDescription
            {
                ActionId = actionData.Id,
                Culture = CultureConst.Ru,
                Description = MapActionToView(actionData, CultureConst.Ru).Description
            });
            descriptions.Add(new UserActionDescription
            {
                ActionId = actionData.Id,
                Culture = CultureConst.En,
                Description = MapActionToView(actionData, CultureConst.En).Description
            });
        }

        await ExecuteWithRetryAsync(() => _userActionRepository.SaveDescriptions(descriptions), batch, "descriptions",
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> ExecuteWithRetryAsync(Action save, UserActionData[] batch, string stage,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= MaxSaveAttempts; attempt++)
        {
            try
            {
                save();
                return true;
            }
            catch (Exception exception) when (IsTransientAuditException(exception) && attempt < MaxSaveAttempts)
            {
                // The backoff doubles from 100 ms: 100 ms after the first failure and 200 ms after
                // the second, and the third failure is final.
                var delay = TimeSpan.FromMilliseconds(100 * Math.Pow(2, attempt - 1));
                _logger.LogWarning(exception,
                    "Временная ошибка сохранения аудита. Stage={Stage}; Attempt={Attempt}; Count={Count}; DelayMs={DelayMs}",
                    stage, attempt, batch.Length, delay.TotalMilliseconds);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LogPermanentlyFailedBatch(exception, batch, attempt, stage);
                return false;
            }
        }

        // Этот путь практически недостижим: последняя попытка возвращает true/false напрямую.
        // Оставляем явный return, чтобы контракт метода был полным для всех ветвей.
        return false;
    }

    private static bool IsTransientAuditException(Exception exception)
    {
        if (exception is TimeoutException)
        {
            return true;
        }

        // PostgreSQL transient-классы:
        // 08 — connection, 40001/40P01/55P03 — retryable transaction conflicts.
        if (exception is Npgsql.PostgresException postgresException)
        {
            // SQLSTATE class 08 covers connection errors; 40001, 40P01 and 55P03 are serialization
            // failure, deadlock and lock not available.
            return postgresException.SqlState.StartsWith("08", StringComparison.Ordinal) ||
                   postgresException.SqlState is "40001" or "40P01" or "55P03";
        }

        // This check must stay after the PostgresException check, since PostgresException derives
        // from NpgsqlException and would otherwise always be treated as retryable here.
        if (exception is Npgsql.NpgsqlException)
        {
            return true;
        }

        return IsTransientSqlServerException(exception);
    }

    private static bool IsTransientSqlServerException(Exception exception)
    {
        var exceptionType = exception.GetType();
        // The type is matched by full name so neither SqlClient assembly has to be referenced.
        if (exceptionType.FullName is not ("System.Data.SqlClient.SqlException" or
            "Microsoft.Data.SqlClient.SqlException"))
        {
            return false;
        }

        // SqlError number выводим через reflection, чтобы сервис-реализация не зависела
        // от Data-провайдера, реально подключённого Dapper-ом в конкретном решении.
        var number = exceptionType.GetProperty("Number")?.GetValue(exception);
        // When Number is missing or is not an int, the error is treated as non-transient.
        if (number is not int sqlErrorNumber)
        {
            return false;
        }

        // SQL Server transient errors: deadlock 1205, timeout 1222, connection/login connectivity,
        // long-node resource locks 49918-49920 и resource-pool timeouts 10928/10929.
        return sqlErrorNumber is -2
            or 20
            or 53
            or 64
            or 121
            or 233
            or 1205
            or 1222
            or 3960 // Snapshot transaction conflict
            or 4060
            or 10053
            or 10054
            or 10060
            or 10928
            or 10929
            or 40197
            or 40501
            or 40613
            or 49918
            or 49919
            or 49920;
    }

    private void LogPermanentlyFailedBatch(Exception exception, UserActionData[] batch, int attemptCount,
        string stage = "actions")
    {
        _logger.LogError(exception,
            "Пакет аудита окончательно не сохранён. Stage={Stage}; Count={Count}; AttemptCount={AttemptCount}; FirstType={FirstType}; LastType={LastType}",
            stage,
            batch.Length, attemptCount, batch.FirstOrDefault()?.TypeCode ?? batch.FirstOrDefault()?.Type.ToString(),
            batch.LastOrDefault()?.TypeCode ?? batch.LastOrDefault()?.Type.ToString());
    }

    public List<UserActionData> List(UserActionRequest request)
    {
        var result = _userActionRepository.GetList(request);
        FillUserData(result);

        return result;
    }

    private async Task<List<UserActionData>> ListAsync(UserActionRequest request, CancellationToken cancellationToken)
    {
        var result = await _userActionRepository.GetListAsync(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        FillUserData(result);

        return result;
    }

    private Dictionary<long, User> FillUserData(List<UserActionData> userActionDatas)
    {
        var userIds = userActionDatas
            .Where(x => x.UserId > 0)
            .Select(x => x.UserId)
            .Distinct()
            .ToArray();

        // Only positive, distinct user ids are looked up; actions whose user is not found keep
        // their stored login, email and name.
        var users = _userRepository.GetByIds(userIds).ToDictionary(x => x.Id);

        foreach (var actionData in userActionDatas)
        {
            if (users.TryGetValue(actionData.UserId, out var user))
            {
                actionData.Login = user.Login;
                actionData.Email = user.Contact?.Email ?? user.Email;
                // The loaded user's name wins, then the action's own Name, then UserName.
                actionData.Name = (user.Name ?? actionData.Name) ?? actionData.UserName;
            }
        }

        return users;
    }


    public GetUserActionsPagesResponse ViewList(BasePagedRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);
        var response = new GetUserActionsPagesResponse();

        var customers = _customersService.SuccessCustomers(user.Roles).ToList();
        var repRequest = GetUserActionRequest(request, customers);
        repRequest.Culture = user.Culture;

        response.TotalCount = _userActionRepository.Count(repRequest);

        // The list query runs only when the count is positive; otherwise Items stays at its
        // default.
        if (response.TotalCount > 0)
        {
            var userActionDatas = List(repRequest);

            response.Items = userActionDatas.Select(data =>
                    MapActionToView(data, user.Culture))
                .ToList();
        }

        return response;
    }

#if USER_ACTION_SERVICE_OLDER_VIEW_LIST // ViewListAsync and GetUserActionRequest are built from UserActionService.cs (fuller: audit customers, Customers filter, monitoring marks)
    public async Task<GetUserActionsPagesResponse> ViewListAsync(BasePagedRequest request, User user,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        var response = new GetUserActionsPagesResponse();

        var customers = _customersService.SuccessCustomers(user.Roles).ToList();
        var repRequest = GetUserActionRequest(request, customers);
        repRequest.Culture = user.Culture;

        response.TotalCount = await _userActionRepository.CountAsync(repRequest, cancellationToken)
            .ConfigureAwait(false);

        if (response.TotalCount > 0)
        {
            var userActionDatas = await ListAsync(repRequest, cancellationToken).ConfigureAwait(false);

            response.Items = userActionDatas.Select(data =>
                    MapActionToView(data, user.Culture))
                .ToList();
        }

        return response;
    }

    private static UserActionRequest GetUserActionRequest(BasePagedRequest request, List<int> customers)
    {
        var repRequest = new UserActionRequest
        {
            CustomerIds = customers,
            Size = Math.Min(Math.Max(request.Count, 1), MaxUserActionPageSize),
            Offset = Math.Max(request.Offset, 0),
            Like = request.Query,
            SortMode = SortMode.DESC
        };

        // A null FilterConditions means no filters; when the same filter type appears more than
        // once, the last one wins.
        foreach (var condition in request.FilterConditions ?? new List<FilterCondition>(0))
        {
            switch (condition.Type)
            {
                case FilterType.DateRange:
                    repRequest.StartDate = condition?.DateRange?.From;
                    repRequest.EndDate = condition?.DateRange?.To;
                    break;
                case FilterType.User:
                    repRequest.UserIds = condition.NumValues?.ToList();
                    break;
                case FilterType.TypeCode:
                    repRequest.TypeCodeIds = condition.NumValues?.ToList();
                    break;
            }
        }

        // With no start date, only the last 180 days up to today's UTC midnight are included.
        repRequest.StartDate ??= DateTime.UtcNow.Date.AddDays(-180);

        return repRequest;
    }
#endif
}
