/*
 * Imports users for one customer from a CSV file or from manually entered rows. PreviewFileAsync
 * parses the file into an in-memory session keyed by a random import id and returns its columns
 * with suggested fields and sample values. ValidateAsync and ConfirmAsync both pass through
 * PrepareRows, which checks the session, the mapping and the row identities, and then through
 * ValidateRows, which checks required fields, duplicates, existing accounts and roles.
 * ConfirmAsync creates users, role assignments, credential records and a durable operation record
 * in one transaction, publishes credentials only after commit, and writes an audit action. Repeat
 * confirms under the same import id are answered from the session or the durable record when their
 * fingerprints match and refused with a conflict otherwise; a per-session lock serialises
 * confirms, and a process-wide timestamp throttles cleanup of expired records.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserImport;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class UserImportApiService : IUserImportApiService
{
    /// <summary>
    /// Every defined UserImportField value; row field keys and mapping targets outside this set are
    /// rejected, which also catches numbers cast to the enum that have no named member.
    /// </summary>
    private static readonly HashSet<UserImportField> AllowedFields = Enum.GetValues<UserImportField>().ToHashSet();
    /// <summary>
    /// Fields suggested by position when the file has no header row: column 0 gets FirstName,
    /// column 5 gets RoleNames, and columns 6 and beyond get no suggestion.
    /// </summary>
    private static readonly UserImportField[] DefaultFieldsWithoutHeaders =
    [
        UserImportField.FirstName,
        UserImportField.Surname,
        UserImportField.MiddleName,
        UserImportField.Email,
        UserImportField.Login,
        UserImportField.RoleNames
    ];

    /// <summary>
    /// Defaults used when configuration has no value: 10 * 1024 * 1024 = 10,485,760 bytes per file,
    /// three sample values per column, and a session lifetime of 30 minutes.
    /// </summary>
    private const long DefaultMaxFileSize = 10 * 1024 * 1024;
    private const int DefaultPreviewSamples = 3;
    private const int DefaultTtlMinutes = 30;
    /// <summary>
    /// Durable operation records expire 30 days after they are written; each cleanup pass passes a
    /// batch size of 100 to the repository.
    /// </summary>
    private const int DurableOperationDays = 30;
    private const int DurableCleanupBatchSize = 100;
    /// <summary>
    /// Minimum gap between cleanup passes, shared by every instance in the process through the
    /// static timestamp below.
    /// </summary>
    private static readonly TimeSpan DurableCleanupInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Settings for the stored confirm response: invariant culture makes the stored text
    /// independent of server culture, and TypeNameHandling.None means no type names are written or
    /// used to choose types when reading.
    /// </summary>
    private static readonly JsonSerializerSettings DurableJsonSettings = new()
    {
        Culture = CultureInfo.InvariantCulture,
        Formatting = Formatting.None,
        TypeNameHandling = TypeNameHandling.None
    };
    /// <summary>
    /// Static, so all instances share one cleanup schedule; the lock guards only
    /// _nextDurableCleanupUtc, not the compaction itself.
    /// </summary>
    private static readonly object DurableCleanupSync = new();
    /// <summary>
    /// Starts at MinValue, so the first confirm in the process runs a cleanup pass.
    /// </summary>
    private static DateTime _nextDurableCleanupUtc = DateTime.MinValue;

    /// <summary>
    /// Message key of the localized format used to name columns when the file has no header row.
    /// </summary>
    private const string GeneratedColumnNameKey = "UserImport.Preview.GeneratedColumnName";

    private readonly IUserImportCsvParser _csvParser;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserImportSessionStorage _sessionStorage;
    private readonly ICustomersService _customersService;
    private readonly ICustomerScopeAccessService _scopeAccessService;
    private readonly IRoleService _roleService;
    private readonly IUserService _userService;
    private readonly IRegistrationService _registrationService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IUserImportOperationRepository _operationRepository;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly ITransactionalSessionProvider _transactionalSessionProvider;
    private readonly IUserActionService _userActionService;
    private readonly ILogger<UserImportApiService> _logger;
    /// <summary>
    /// These three are read once in the constructor and kept as values, so a later configuration
    /// change does not reach an existing instance.
    /// </summary>
    private readonly long _maxFileSize;
    private readonly int _previewSamples;
    private readonly TimeSpan _sessionTtl;

    public UserImportApiService(
        IUserImportCsvParser csvParser,
        IMessageSettingsService messageSettingsService,
        IUserImportSessionStorage sessionStorage,
        ICustomersService customersService,
        ICustomerScopeAccessService scopeAccessService,
        IRoleService roleService,
        IUserService userService,
        IRegistrationService registrationService,
        IEmailNotifyService emailNotifyService,
        IUserImportOperationRepository operationRepository,
        ICustomerSettingsService customerSettingsService,
        ITransactionalSessionProvider transactionalSessionProvider,
        IUserActionService userActionService,
        IConfiguration configuration,
        ILogger<UserImportApiService> logger)
    {
        _csvParser = csvParser;
        _messageSettingsService = messageSettingsService;
        _sessionStorage = sessionStorage;
        _customersService = customersService;
        _scopeAccessService = scopeAccessService;
        _roleService = roleService;
        _userService = userService;
        _registrationService = registrationService;
        _emailNotifyService = emailNotifyService;
        _operationRepository = operationRepository;
        _customerSettingsService = customerSettingsService;
        _transactionalSessionProvider = transactionalSessionProvider;
        _userActionService = userActionService;
        _logger = logger;
        _maxFileSize = configuration.GetValue("UserImport:MaxFileSizeBytes", DefaultMaxFileSize);
        _previewSamples = configuration.GetValue("UserImport:PreviewSampleCount", DefaultPreviewSamples);
        // The setting is in minutes; with the default of 30, a session expires 30 minutes after
        // its preview.
        _sessionTtl = TimeSpan.FromMinutes(configuration.GetValue("UserImport:SessionTtlMinutes", DefaultTtlMinutes));
    }

    /// <summary>
    /// Parses the uploaded CSV and keeps its headers and rows as a session owned by the current
    /// user; nothing is written to the database. Customer access is checked before the file is
    /// inspected, so an unauthorised customer fails first.
    /// </summary>
    public async Task<UserImportFilePreviewResponse> PreviewFileAsync(
        UserImportFilePreviewRequest request,
        User currentUser,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var customerId = ResolveCustomer(request.CustomerId, currentUser);
        // Size is checked against the configured limit before parsing; with the default, a file of
        // 10,485,761 bytes is refused with code 64005.
        if (request.File is null || request.File.Length == 0)
            throw new ApiException(ApiStatusCode.BadRequest, 64009, "USER_IMPORT_FILE_EMPTY");
        if (request.File.Length > _maxFileSize)
            throw new ApiException(ApiStatusCode.BadRequest, 64005, "USER_IMPORT_FILE_TOO_LARGE");

        // GetFileName drops any directory part the client sent, and only the extension is
        // compared, case-insensitively, so "USERS.CSV" passes.
        var fileName = Path.GetFileName(request.File.FileName);
        if (!string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(ApiStatusCode.BadRequest, 64010, "USER_IMPORT_INVALID_FILE_TYPE");

        // These settings are stored in the session and later compared by ValidateSettings, so a
        // file-mode confirm must use the same CSV options as its preview.
        var settings = new UserImportSettingsDto
        {
            Encoding = request.Encoding,
            ColumnSeparator = request.ColumnSeparator,
            TextQualifier = request.TextQualifier,
            FirstRowContainsHeaders = request.FirstRowContainsHeaders
        };

        var previewStopwatch = Stopwatch.StartNew();
        await using var stream = request.File.OpenReadStream();
        var document = await _csvParser.ParseAsync(stream, settings, cancellationToken).ConfigureAwait(false);
        // 32 random bytes as hex give a 64-character id, within the 128-character limit that
        // PrepareRows enforces.
        var importId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var session = new UserImportSession
        {
            ImportId = importId,
            Mode = UserImportMode.File,
            OwnerUserId = currentUser.Id,
            CustomerId = customerId,
            FileName = fileName,
            Settings = settings,
            Headers = document.Headers,
            Rows = document.Rows,
            CreatedAtUtc = DateTime.UtcNow,
            ExpiresAtUtc = DateTime.UtcNow.Add(_sessionTtl)
        };
        // The session has to exist before the id is returned, because file-mode validation and
        // confirm look it up by this id and fail with 64001 when it is missing.
        _sessionStorage.Save(session);
        _logger.LogInformation(
            "Создана сессия импорта {ImportId}. UserId:{UserId}; CustomerId:{CustomerId}; FileName:{FileName}; FileSize:{FileSize}; RowCount:{RowCount}; DurationMs:{DurationMs}",
            importId,
            currentUser.Id,
            customerId,
            fileName,
            request.File.Length,
            document.Rows.Count,
            previewStopwatch.ElapsedMilliseconds);

        // Шаблон nameN не относится к входным данным и переводится выбранной пользователем культурой.
        var generatedColumnNameFormat = settings.FirstRowContainsHeaders
            ? null
            : GetGeneratedColumnNameFormat(currentUser);

        // Each header becomes a column with id "column-N"; without a header row its name comes
        // from the localized format with N + 1, so the first column is numbered 1.
        return new UserImportFilePreviewResponse
        {
            ImportId = importId,
            FileName = fileName,
            Settings = settings,
            TotalRows = document.Rows.Count,
            Columns = [..document.Headers.Select((header, index) =>
            {
                var suggested = SuggestField(header, index, settings.FirstRowContainsHeaders);
                // Samples take values in row order, skip blank and repeated ones (compared
                // case-sensitively) and stop at the configured count; ElementAtOrDefault yields
                // null for a row shorter than the header, which then counts as blank.
                return new UserImportSourceColumnDto
                {
                    SourceColumnId = $"column-{index}",
                    SourceColumnIndex = index,
                    SourceName = settings.FirstRowContainsHeaders
                        ? header
                        : string.Format(CultureInfo.InvariantCulture, generatedColumnNameFormat!, index + 1),
                    SuggestedFieldCode = suggested,
                    SampleValues = [..document.Rows.Select(row => row.Values.ElementAtOrDefault(index)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).Take(_previewSamples)]
                };
            })]
        };
    }

    /// <summary>
    /// Runs the same preparation and checks as ConfirmAsync but creates no users; for a manual
    /// request with an import id, PrepareRows may still create the manual session. The work is
    /// synchronous and wrapped in a completed task.
    /// </summary>
    public Task<UserImportValidationResponse> ValidateAsync(
        UserImportRowsRequest request,
        User currentUser,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var prepared = PrepareRows(request, currentUser, IsFileMode(request));
        return Task.FromResult(ValidateRows(prepared.Rows, prepared.CustomerId, currentUser, cancellationToken));
    }

    /// <summary>
    /// Creates the users in one transaction and answers repeats per import id from the in-memory
    /// session or the durable record, whichever still holds it. Order matters: durable record, then
    /// session, then lock, then validation, then the transaction, then notifications.
    /// </summary>
    public async Task<UserImportConfirmResponse> ConfirmAsync(
        UserImportRowsRequest request,
        User currentUser,
        string serverUrl,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequestFields(request);
        var now = DateTime.UtcNow;
        // Cleanup runs at most once per interval across the process and never fails the confirm;
        // it runs before the durable lookup below.
        TryCompactExpiredOperations(now);
        // A durable record outlives the session (30 days against 30 minutes by default), so a
        // retry after the session has expired still gets the original answer.
        var durableOperation = string.IsNullOrWhiteSpace(request.ImportId)
            ? null
            : _operationRepository.Get(request.ImportId, now);
        if (durableOperation is not null)
            return ResolveDurableRetry(request, currentUser, durableOperation);
        // When no live record is found but the id belongs to an expired one, the caller gets 410
        // with 64007 instead of a fresh import under an old id.
        if (!string.IsNullOrWhiteSpace(request.ImportId) && _operationRepository.IsExpired(request.ImportId, now))
            throw SessionError(ApiStatusCode.Gone, 64007, "USER_IMPORT_OPERATION_EXPIRED");
        // File mode requires an existing session here; manual mode with an import id gets one
        // created, so the lock below exists for it too.
        var prepared = PrepareRows(request, currentUser, IsFileMode(request));
        // Блокируем только подтверждение той же сессии; предварительная проверка и другие вызовы выполняются параллельно.
        if (prepared.Session is not null)
            await prepared.Session.ConfirmLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after the lock is taken, because waiting for a concurrent confirm can
            // outlast the session's lifetime; with no session the lifted comparison is false and
            // the check is skipped.
            if (prepared.Session?.ExpiresAtUtc <= DateTime.UtcNow)
                throw SessionError(ApiStatusCode.Gone, 64002, "USER_IMPORT_SESSION_EXPIRED");

            // Taken before ValidateRows, which may fill RoleIds from role names, so it covers the
            // role ids as the client sent them; ResolveDurableRetry recomputes it from the raw
            // request rows the same way.
            var confirmFingerprint = CreateConfirmFingerprint(
                request.Mode,
                prepared.CustomerId,
                prepared.Rows);
            // A session already confirmed in this process answers a repeat with an equal
            // fingerprint from memory; a different payload under the same id gets 409 with 64004.
            if (prepared.Session?.IsConfirmed == true)
            {
                if (!string.Equals(prepared.Session.ConfirmFingerprint, confirmFingerprint, StringComparison.Ordinal))
                    throw SessionError(ApiStatusCode.Conflict, 64004, "USER_IMPORT_ALREADY_CONFIRMED");

                return prepared.Session.ConfirmResponse!;
            }

            var validation = ValidateRows(prepared.Rows, prepared.CustomerId, currentUser, cancellationToken);
            // Failed validation returns per-row errors without creating anything or marking the
            // session confirmed, so the client can correct rows and confirm again under the same
            // id.
            if (!validation.Summary.CanImport)
                return ToFailedConfirm(validation);

            // RowIds are unique after PrepareRows, so ToDictionary cannot meet a duplicate key
            // here.
            var validationByRowId = validation.Rows.ToDictionary(x => x.RowId, StringComparer.Ordinal);
            var results = new List<UserImportConfirmRowResultDto>(prepared.Rows.Count);
            // Password rules come from the customer's own settings or, when it has none, from the
            // default pack.
            var passwordSecurity = GetPasswordSecurity(prepared.CustomerId);
            var portalName = CustomerReference(prepared.CustomerId).Name;
            var createdUsers = Array.Empty<User>();
            IReadOnlyCollection<long> credentials = Array.Empty<long>();
            var userData = new List<Dictionary<UserImportField, string>>(prepared.Rows.Count);
            var generatedPasswords = new List<string>(prepared.Rows.Count);
            var normalizedLogins = new List<string>(prepared.Rows.Count);
            var requests = new List<AddAdminUserRequest>(prepared.Rows.Count);
            UserImportConfirmResponse confirmResponse;

            // Builds one registration request per row; userData, generatedPasswords,
            // normalizedLogins and requests are indexed in parallel with prepared.Rows and later
            // with createdUsers, so all must keep the same order and count.
            foreach (var rowRequest in prepared.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var values = NormalizeFields(rowRequest.Fields);
                // Each row gets its own password before the transaction begins; the plain value
                // stays in generatedPasswords for the credential records.
                var password = PasswordHelper.GeneratePassword(passwordSecurity);
                var login = values.GetValueOrDefault(UserImportField.Login) ?? values[UserImportField.Email];
                userData.Add(values);
                generatedPasswords.Add(password);
                normalizedLogins.Add(login);
                requests.Add(new AddAdminUserRequest
                {
                    CustomerId = prepared.CustomerId,
                    FirstName = values[UserImportField.FirstName],
                    Surname = values[UserImportField.Surname],
                    MiddleName = values.GetValueOrDefault(UserImportField.MiddleName),
                    Position = values.GetValueOrDefault(UserImportField.Position),
                    Email = values[UserImportField.Email],
                    Login = login,
                    Password = password,
                    UserType = UserType.Employee,
                    UserStatus = UserStatus.Enable,
                    IsConfirmed = false,
                    IsNewUser = true,
                    AlreadyCallTryFound = true,
                    UrlServerName = serverUrl
                });
            }

            // Все данные сохраняются одной транзакцией; уведомления публикуются только после её фиксации.
            try
            {
                // The using disposes the transaction when this block is left; Commit is reached
                // only after every step, the durable record included, has succeeded.
                using var transaction = _transactionalSessionProvider.BeginTransaction(
                    ConstsRepositories.StorageServerConnection,
                    IsolationLevel.ReadCommitted);

                // Created users are matched to rows by position, so this relies on
                // AddNewUsersByAdmin returning users in the order of its requests.
                createdUsers = _registrationService.AddNewUsersByAdmin(requests).ToArray();
                _userService.NotifyImportedUsersCreated(createdUsers);
                // Roles are keyed by created user id; RoleIds here may have been filled from role
                // names by ValidateRows, and a null list gives the user no roles.
                var userRoles = createdUsers
                    .Select((user, index) => new { Id = user.Id, RoleIds = (IReadOnlyCollection<long>)(prepared.Rows[index].RoleIds ?? []) })
                    .ToDictionary(x => x.Id, x => x.RoleIds);
                _roleService.AssignRolesToNewUsers(
                    createdUsers,
                    userRoles,
                    currentUser);
                // Credentials are saved inside the transaction and their ids kept, to be published
                // only after commit.
                credentials = _emailNotifyService.SaveImportedUserCredentials([
                    ..createdUsers.Select((user, index) => new ImportedUserCredentials
                    {
                        User = user,
                        Login = normalizedLogins[index],
                        GeneratedPassword = generatedPasswords[index],
                        PortalName = portalName
                    })
                ]);

                // Cancellation is checked per row; cancelling here throws before Commit is
                // reached.
                for (var index = 0; index < prepared.Rows.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var rowRequest = prepared.Rows[index];
                    var values = userData[index];
                    var createdUser = createdUsers[index];
                    var validationRow = validationByRowId[rowRequest.RowId];
                    results.Add(new UserImportConfirmRowResultDto
                    {
                        RowId = rowRequest.RowId,
                        SourceRowNumber = rowRequest.SourceRowNumber,
                        Status = UserImportRowStatus.Created,
                        UserId = createdUser.Id,
                        Fields = new Dictionary<UserImportField, string>(values),
                        Organization = validationRow.Organization,
                        Roles = validationRow.Roles
                    });
                }

                confirmResponse = new UserImportConfirmResponse
                {
                    TotalCount = results.Count,
                    CreatedCount = results.Count,
                    FailedCount = 0,
                    Status = UserImportStatus.Imported,
                    Results = results
                };
                // The durable record is written in the same transaction as the users, so it
                // commits together with them; without an import id no record is kept.
                if (!string.IsNullOrWhiteSpace(request.ImportId))
                    _operationRepository.Add(new UserImportOperation
                    {
                        ImportId = request.ImportId,
                        OwnerUserId = currentUser.Id,
                        CustomerId = prepared.CustomerId,
                        Mode = request.Mode,
                        Fingerprint = confirmFingerprint,
                        RequestFingerprint = CreateRequestFingerprint(request),
                        ConfirmResponse = JsonConvert.SerializeObject(confirmResponse, DurableJsonSettings),
                        CreatedAtUtc = DateTime.UtcNow,
                        ExpiresAtUtc = DateTime.UtcNow.AddDays(DurableOperationDays)
                    });

                transaction.Commit();
            }
            catch (Exception) when (!string.IsNullOrWhiteSpace(request.ImportId))
            {
                // Конкурентный новый вызов мог завершить работу первым, даже если текущий вызов получил
                // ошибку после части изменений, которые затем были откатом или обычной компенсацией.
                var losingOperation = _operationRepository.Get(request.ImportId, DateTime.UtcNow);
                if (losingOperation is not null)
                    return ResolveDurableRetry(request, currentUser, losingOperation);

                throw;
            }

            // Published only after Commit, so no credentials go out for users whose creation was
            // not committed.
            _emailNotifyService.PublishImportedUserCredentials(credentials);
            // Marks the session so a repeat in this process within its lifetime is answered by the
            // check above without reaching the repository.
            if (prepared.Session is not null)
            {
                prepared.Session.IsConfirmed = true;
                prepared.Session.ConfirmFingerprint = confirmFingerprint;
                prepared.Session.ConfirmResponse = confirmResponse;
            }

            // One audit action per import, carrying the created count and mode rather than an
            // entry per user.
            _userActionService.Save([
                new UserActionData
                {
                    UserId = currentUser.Id,
                    UserName = currentUser.Name,
                    Type = UserActionType.ImportUsers,
                    Date = DateTime.UtcNow,
                    EntityType = EntityTypes.User,
                    CustomerId = prepared.CustomerId,
                    Obj = new ImportUsersUserActionJson
                    {
                        Context = currentUser.ApiContext,
                        CustomerId = prepared.CustomerId,
                        CreatedCount = confirmResponse.CreatedCount,
                        Mode = request.Mode
                    }
                }
            ]);

            _logger.LogInformation(
                "Импорт {ImportId} завершён. UserId:{UserId}; CustomerId:{CustomerId}; CreatedCount:{CreatedCount}; InvitationsDurable:{InvitationsDurable}",
                request.ImportId,
                currentUser.Id,
                prepared.CustomerId,
                confirmResponse.CreatedCount,
                confirmResponse.CreatedCount);

            return confirmResponse;
        }
        finally
        {
            // Released in finally only when a session was locked, matching the conditional wait
            // above, so an exception does not leave the session locked.
            prepared.Session?.ConfirmLock.Release();
        }
    }

    // Повтор того же запроса должен возвращать сохранённый результат, но повтор с другим файлом или
    // ролями нельзя принимать за идемпотентный retry даже в пределах durable-срока, чтобы не скрыть
    // конфликтующие входные данные.
    // Операция также закреплена за владельцем, режимом и подразделением, чтобы не раскрывать чужие результаты.
    private UserImportConfirmResponse ResolveDurableRetry(
        UserImportRowsRequest request,
        User currentUser,
        UserImportOperation operation)
    {
        // A different owner gets 403 even with a correct id; a different mode or explicit customer
        // gets 409, since the id is already confirmed.
        if (operation.OwnerUserId != currentUser.Id)
            throw SessionError(ApiStatusCode.Forbidden, 64003, "USER_IMPORT_SESSION_FORBIDDEN");
        if (operation.Mode != request.Mode || (request.CustomerId.HasValue && request.CustomerId.Value != operation.CustomerId))
            throw SessionError(ApiStatusCode.Conflict, 64004, "USER_IMPORT_ALREADY_CONFIRMED");

        // With rows, the retry is compared by content against the confirm fingerprint stored at
        // commit; without rows, only mode, customer, settings, mapping and row count can be
        // compared. The same rows sent in another order match, because the fingerprint sorts them.
        var isSameRetry = request.Rows is { Count: > 0 }
            ? string.Equals(
                operation.Fingerprint,
                CreateConfirmFingerprint(request.Mode, operation.CustomerId, request.Rows),
                StringComparison.Ordinal)
            : string.Equals(
                operation.RequestFingerprint,
                CreateRequestFingerprint(request),
                StringComparison.Ordinal);
        // ConflictConfirmedImport always throws 409; its return type only lets it stand in this
        // expression.
        if (!isSameRetry)
            return ConflictConfirmedImport();

        return DeserializeConfirmResponse(operation);
    }

    /// <summary>
    /// A null result or any JSON error counts as a corrupted record: it is logged and answered with
    /// 500 and code 64008.
    /// </summary>
    private UserImportConfirmResponse DeserializeConfirmResponse(UserImportOperation operation)
    {
        try
        {
            return JsonConvert.DeserializeObject<UserImportConfirmResponse>(
                       operation.ConfirmResponse,
                       DurableJsonSettings)
                   ?? throw new JsonSerializationException();
        }
        catch (JsonException)
        {
            throw CorruptedOperation(operation.ImportId);
        }
    }

    private ApiException CorruptedOperation(string importId)
    {
        _logger.LogError("Повреждён durable-результат импорта {ImportId}", importId);
        return SessionError(ApiStatusCode.InternalServerError, 64008, "USER_IMPORT_OPERATION_CORRUPTED");
    }

    // Ограниченная компактация не блокирует confirm: истекшие операции уже отвергаются
    // без чтения payload, а payload удаляется пачками независимо от размера CSV.
    private void TryCompactExpiredOperations(DateTime utcNow)
    {
        // The next run time is moved forward inside the lock before compaction starts, so other
        // confirms in the same interval return at once. Example: a pass at time T sets the next to
        // T plus 10 minutes, and even a failed pass waits that long.
        lock (DurableCleanupSync)
        {
            if (utcNow < _nextDurableCleanupUtc)
                return;
            _nextDurableCleanupUtc = utcNow.Add(DurableCleanupInterval);
        }

        try
        {
            // Passes the current time and the batch size; the returned count is logged only when
            // above zero.
            var compacted = _operationRepository.CompactExpired(utcNow, DurableCleanupBatchSize);
            if (compacted > 0)
                _logger.LogInformation(
                    "Очищены тяжёлые данные истёкших операций импорта. Count:{Count}",
                    compacted);
        }
        catch (Exception exception)
        {
            // Ошибка cleanup не должна отменять подтверждение, однако состояние обязательно записывается в лог.
            _logger.LogWarning(exception, "Не удалось очистить истёкшие операции импорта");
        }
    }

    private static UserImportConfirmResponse ConflictConfirmedImport()
    {
        throw SessionError(ApiStatusCode.Conflict, 64004, "USER_IMPORT_ALREADY_CONFIRMED");
    }

    /// <summary>
    /// requireSession is true in file mode. Checks run in this order: field codes and mode, import
    /// id length, session lookup and access, settings and mapping, customer and rows, row identity
    /// rules, and finally creation of a manual session.
    /// </summary>
    private PreparedImport PrepareRows(UserImportRowsRequest request, User currentUser, bool requireSession)
    {
        ValidateRequestFields(request);
        // The "is not ... and not ..." pattern rejects every other mode value, undefined numbers
        // included.
        if (request.Mode is not UserImportMode.File and not UserImportMode.Manual)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Поддерживаются только режимы file и manual.");
        }

        UserImportSession? session = null;
        // A manual request with an import id is looked up too, so a repeat confirm finds the
        // session left by the first call.
        var isManualRetryRequest = !requireSession && !string.IsNullOrWhiteSpace(request.ImportId);
        // A null id has a null length, and null > 128 is false, so a missing id passes this check.
        if (request.ImportId?.Length > 128)
            throw new ApiException(ApiStatusCode.BadRequest, "ImportId превышает допустимую длину.");
        if (requireSession || isManualRetryRequest)
        {
            // An expired session fails with 410 in both modes; NotFound is an error only in file
            // mode, since a manual session is created further down.
            var lookup = _sessionStorage.Find(request.ImportId, out session);
            if (lookup == UserImportSessionLookupStatus.Expired)
                throw SessionError(ApiStatusCode.Gone, 64002, "USER_IMPORT_SESSION_EXPIRED");
            if (requireSession && lookup == UserImportSessionLookupStatus.NotFound)
                throw SessionError(ApiStatusCode.NotFound, 64001, "USER_IMPORT_SESSION_NOT_FOUND");
            if (session is not null)
                ValidateSessionAccess(session, request, currentUser);
            if (requireSession)
            {
                // Settings and mapping are checked only in file mode, and the mapping is checked
                // even when the client sends its own rows.
                ValidateSettings(request.Settings, session!.Settings);
                ValidateMapping(request.Mapping, session.Headers.Count);
            }
        }

        // The session's customer takes precedence; ValidateSessionAccess has already refused an
        // explicit customer that differs from it.
        var customerId = session?.CustomerId ?? ResolveCustomer(request.CustomerId, currentUser);
        List<UserImportRowRequest> rows;
        // In file mode without rows the server builds them from the session rows and the mapping;
        // otherwise client rows are cloned, so later writes to RoleIds land in the copies and not
        // in the request.
        if (requireSession && (request.Rows is null || request.Rows.Count == 0))
        {
            rows = MapSessionRows(session!, request.Mapping!);
        }
        else
        {
            rows = request.Rows?.Select(CloneRow).ToList() ?? [];
        }

        // An import without rows is refused, so ValidateRows and the fingerprints always see at
        // least one row.
        if (rows.Count == 0)
            throw new ApiException(ApiStatusCode.BadRequest, "Импорт должен содержать хотя бы одну строку.");
        // RowIds are compared ordinally, so "Row-1" and "row-1" are different ids.
        if (rows.Any(x => string.IsNullOrWhiteSpace(x.RowId)) ||
            rows.GroupBy(x => x.RowId, StringComparer.Ordinal).Any(x => x.Count() > 1))
            throw new ApiException(ApiStatusCode.BadRequest, "RowId должен быть задан и уникален в пределах импорта.");

        // SourceRowNumber является связью idempotency с исходной строкой файла, а не только полем трассировки.
        if (requireSession)
        {
            // Maps each session row number to its server id; with session rows 2 and 3 the ids are
            // "row-2" and "row-3". A client row numbered 3 must then carry "row-3", a row numbered
            // 4 is unknown, and a manual row named "row-2" clashes.
            var sourceRowIdsByNumber = session!.Rows.ToDictionary(
                x => x.SourceRowNumber,
                x => SourceRowId(x.SourceRowNumber));
            var sourceRows = rows.Where(x => x.SourceRowNumber is not null).ToArray();
            var manualRows = rows.Where(x => x.SourceRowNumber is null).ToArray();
            if (sourceRows.Any(x => !sourceRowIdsByNumber.TryGetValue(x.SourceRowNumber!.Value, out var rowId) ||
                                    !string.Equals(x.RowId, rowId, StringComparison.Ordinal)))
                throw new ApiException(ApiStatusCode.BadRequest, "Передана строка, отсутствующая в исходной сессии импорта.");
            if (sourceRows.GroupBy(x => x.SourceRowNumber!.Value).Any(x => x.Count() > 1))
                throw new ApiException(ApiStatusCode.BadRequest, "Одна исходная строка не может быть передана несколько раз.");
            var sourceRowIds = sourceRowIdsByNumber.Values.ToHashSet(StringComparer.Ordinal);
            if (manualRows.Any(x => sourceRowIds.Contains(x.RowId)))
                throw new ApiException(ApiStatusCode.BadRequest, "Добавленная вручную строка конфликтует со строкой исходной сессии импорта.");
        }

        // The new manual session has no headers or rows and serves ConfirmAsync's lock and cached
        // answer; GetOrAdd may return a session added by a concurrent call, so owner, mode and
        // customer are checked again.
        if (isManualRetryRequest && session is null)
        {
            session = _sessionStorage.GetOrAdd(new UserImportSession
            {
                ImportId = request.ImportId!,
                Mode = UserImportMode.Manual,
                OwnerUserId = currentUser.Id,
                CustomerId = customerId,
                CreatedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.Add(_sessionTtl)
            });
            ValidateSessionAccess(session, request, currentUser);
            if (session.CustomerId != customerId)
                throw new ApiException(ApiStatusCode.BadRequest, "Подразделение не совпадает с manual-сессией импорта.");
        }

        return new PreparedImport(session, customerId, rows);
    }

    /// <summary>
    /// Rejects any row field key or non-ignored mapping target that is not a defined
    /// UserImportField; ignored mappings are not checked here.
    /// </summary>
    private static void ValidateRequestFields(UserImportRowsRequest request)
    {
        // Клиент имеет право включить неизвестное поле в session fingerprint, поэтому обращение к нему
        // должно происходить только после публичной проверки поддерживаемого enum-кода.
        if ((request.Rows?.Any(row => row.Fields?.Keys.Any(field =>
                !AllowedFields.Contains(field)) == true)) == true ||
            request.Mapping?.Any(mapping => !mapping.Ignore &&
                mapping.TargetFieldCode.HasValue &&
                !AllowedFields.Contains(mapping.TargetFieldCode.Value)) == true)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Указано неизвестное поле профиля.");
        }
    }

    /// <summary>
    /// An owner mismatch is 403 with code 64003; a mode or customer mismatch is a plain 400.
    /// </summary>
    private static void ValidateSessionAccess(UserImportSession session, UserImportRowsRequest request, User currentUser)
    {
        if (session.OwnerUserId != currentUser.Id)
            throw SessionError(ApiStatusCode.Forbidden, 64003, "USER_IMPORT_SESSION_FORBIDDEN");

        if (session.Mode != request.Mode)
            throw new ApiException(ApiStatusCode.BadRequest, "Режим не совпадает с сессией импорта.");

        if (request.CustomerId.HasValue && request.CustomerId.Value != session.CustomerId)
            throw new ApiException(ApiStatusCode.BadRequest, "Подразделение не совпадает с сессией импорта.");
    }

    /// <summary>
    /// Loads roles, existing users and the customer once for the whole import, then checks each
    /// row; errors accumulate, so one row can report several codes.
    /// </summary>
    private UserImportValidationResponse ValidateRows(
        List<UserImportRowRequest> rows,
        int customerId,
        User currentUser,
        CancellationToken cancellationToken)
    {
        // Fields are normalized once here; the same trimmed, lowercased values feed the duplicate
        // and existence checks and the returned rows.
        var normalized = rows.Select(x => (Row: x, Fields: NormalizeFields(x.Fields))).ToList();
        // Only roles the user can reach for this customer, and of an importable type, count as
        // available.
        var roles = _customersService.GetAvailableRoles(
                currentUser,
                new GetAvailableRolesRequest
                {
                    CustomerIds = [customerId],
                    ByAccess = true
                })
            .Where(IsImportAssignableRole)
            .ToArray();
        var availableRoleIds = roles.Select(x => x.Id).ToHashSet();
        // Name lookup ignores case and keeps only names that occur once; roles named "Manager" and
        // "manager" leave that name unresolved.
        var rolesByName = roles
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() == 1)
            .ToDictionary(x => x.Key, x => x.Single().Id, StringComparer.OrdinalIgnoreCase);
        // Must run before selectedRoleIds is built, because it fills RoleIds for rows that have
        // none.
        ResolveReferences(normalized, rolesByName);

        // Only positive ids are looked up, so the long.MinValue placeholders for unresolved names
        // are never found and their rows fail with ROLE_NOT_FOUND.
        var selectedRoleIds = rows
            .SelectMany(x => x.RoleIds ?? [])
            .Where(x => x > 0)
            .Distinct()
            .ToArray();
        var rolesById = _roleService.GetRoles(selectedRoleIds).ToDictionary(x => x.Id);

        // Both the email and the effective login of every row go into one lookup.
        var loginsOrEmails = normalized
            .SelectMany(x => new[]
            {
                x.Fields.GetValueOrDefault(UserImportField.Email),
                x.Fields.GetValueOrDefault(UserImportField.Login) ?? x.Fields.GetValueOrDefault(UserImportField.Email)
            })
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Logins of deleted users still count as taken but their emails do not; because one set
        // holds both, an email equal to another user's login is also reported as existing.
        var existing = _userService.GetByLoginsOrEmails(loginsOrEmails)
            .SelectMany(x => new[]
            {
                x.Login,
                x.Status == UserStatus.Deleted ? null : x.Email,
                x.Status == UserStatus.Deleted ? null : x.Contact?.Email
            })
            .Where(x => !string.IsNullOrEmpty(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var organizationReference = CustomerReference(customerId);
        var emailsInFile = normalized
            .Where(x => !string.IsNullOrEmpty(x.Fields.GetValueOrDefault(UserImportField.Email)))
            .GroupBy(x => x.Fields[UserImportField.Email], StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The effective login falls back to the email, so two rows with the same email and no
        // login also both get LOGIN_DUPLICATE_IN_FILE.
        var loginsInFile = normalized
            .Select(x => x.Fields.GetValueOrDefault(UserImportField.Login) ?? x.Fields.GetValueOrDefault(UserImportField.Email))
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(x => x!)
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var validatedRows = new List<UserImportRowValidationDto>(rows.Count);
        foreach (var item in normalized)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var errors = new List<UserImportFieldErrorDto>();
            Required(item.Fields, UserImportField.FirstName, "Имя обязательно.", errors);
            Required(item.Fields, UserImportField.Surname, "Фамилия обязательна.", errors);
            Required(item.Fields, UserImportField.Email, "Email обязателен.", errors);

            var email = item.Fields.GetValueOrDefault(UserImportField.Email);
            // MailAddress.TryCreate checks the address syntax only.
            if (!string.IsNullOrEmpty(email) && !MailAddress.TryCreate(email, out _))
                AddError(errors, UserImportField.Email, "INVALID_EMAIL", "Некорректный формат email.");
            if (!string.IsNullOrEmpty(email) && emailsInFile.Contains(email))
                AddError(errors, UserImportField.Email, "EMAIL_DUPLICATE_IN_FILE", "Email повторяется в файле.");
            if (!string.IsNullOrEmpty(email) && existing.Contains(email))
                AddError(errors, UserImportField.Email, "EMAIL_ALREADY_EXISTS", "Пользователь с таким email уже существует.");

            var login = item.Fields.GetValueOrDefault(UserImportField.Login) ?? email;
            if (!string.IsNullOrEmpty(login) && loginsInFile.Contains(login))
                AddError(errors, UserImportField.Login, "LOGIN_DUPLICATE_IN_FILE", "Логин повторяется в файле.");
            if (!string.IsNullOrEmpty(login) && existing.Contains(login))
                AddError(errors, UserImportField.Login, "LOGIN_ALREADY_EXISTS", "Пользователь с таким логином уже существует.");

            // Example: RoleIds [5, 5, MinValue] give two distinct ids; if only 5 is found, 1
            // differs from 2 and the row fails. A row with no role fails the same way, so each
            // imported user needs at least one role.
            var selected = (item.Row.RoleIds ?? []).Distinct().ToArray();
            var roleRows = selected.Where(rolesById.ContainsKey).Select(x => rolesById[x]).ToList();
            if (selected.Length == 0 || roleRows.Count != (item.Row.RoleIds ?? []).Distinct().Count())
                AddError(errors, "roles", "ROLE_NOT_FOUND", "Одна или несколько ролей не найдены.");
            // A role that exists but belongs to another customer, or is missing from the available
            // set, is refused.
            if (roleRows.Any(x => x.CustomerId != customerId || !availableRoleIds.Contains(x.Id)))
                AddError(errors, "roles", "ROLE_NOT_ALLOWED", "Одна или несколько ролей недоступны подразделению.");

            // Fields holds the normalized values, so the response shows trimmed, lowercased email
            // and login.
            validatedRows.Add(new UserImportRowValidationDto
            {
                RowId = item.Row.RowId,
                SourceRowNumber = item.Row.SourceRowNumber,
                IsValid = errors.Count == 0,
                Fields = new Dictionary<UserImportField, string>(item.Fields),
                Organization = organizationReference,
                Roles = [..roleRows.Select(Reference)],
                Errors = errors
            });
        }

        // CanImport is true only when every row is valid; a single error blocks the whole import.
        return new UserImportValidationResponse
        {
            Summary = new UserImportSummaryDto
            {
                Total = validatedRows.Count,
                Valid = validatedRows.Count(x => x.IsValid),
                Invalid = validatedRows.Count(x => !x.IsValid),
                CanImport = validatedRows.All(x => x.IsValid)
            },
            Rows = validatedRows
        };
    }

    /// <summary>
    /// Rows that already carry role ids keep them and their role-name columns are ignored;
    /// otherwise RoleName and RoleNames are both read and their ids combined.
    /// </summary>
    private static void ResolveReferences(
        IEnumerable<(UserImportRowRequest Row, Dictionary<UserImportField, string> Fields)> rows,
        IReadOnlyDictionary<string, long> rolesByName)
    {
        foreach (var item in rows)
        {
            if (item.Row.RoleIds is { Count: > 0 })
                continue;
            item.Row.RoleIds = [];
            if (item.Fields.TryGetValue(UserImportField.RoleName, out var single) && !string.IsNullOrEmpty(single))
            {
                // An unknown or ambiguous name becomes long.MinValue, so the row still counts one
                // requested role and later fails as not found rather than quietly getting fewer
                // roles.
                item.Row.RoleIds.Add(rolesByName.TryGetValue(single, out var id) ? id : long.MinValue);
            }
            if (item.Fields.TryGetValue(UserImportField.RoleNames, out var many) && !string.IsNullOrEmpty(many))
            {
                // Names are split on commas and semicolons, trimmed, with empty parts dropped;
                // "Admin; ;Editor," gives Admin and Editor.
                foreach (var roleName in many.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    item.Row.RoleIds.Add(rolesByName.TryGetValue(roleName, out var id) ? id : long.MinValue);
            }
        }
    }

    /// <summary>
    /// Example: with four header columns, index 4 is out of range; mapping two columns to Email, or
    /// one column to two fields, is refused.
    /// </summary>
    private static void ValidateMapping(List<UserImportMappingDto>? mapping, int columnCount)
    {
        if (mapping is not { Count: > 0 })
            throw new ApiException(ApiStatusCode.BadRequest, "Сопоставление колонок обязательно.");

        // Ignored entries are skipped by every check below, so their indexes and targets are not
        // constrained.
        var active = mapping.Where(x => !x.Ignore).ToArray();
        if (active.Any(x => x.SourceColumnIndex < 0 || x.SourceColumnIndex >= columnCount))
            throw new ApiException(ApiStatusCode.BadRequest, "Индекс сопоставленной колонки вне диапазона.");

        if (active.Any(x => x.TargetFieldCode is null || !AllowedFields.Contains(x.TargetFieldCode.Value)))
            throw new ApiException(ApiStatusCode.BadRequest, "Указано неизвестное поле профиля.");
        if (active.GroupBy(x => x.SourceColumnIndex).Any(x => x.Count() > 1) ||
            active.GroupBy(x => x.TargetFieldCode).Any(x => x.Count() > 1))
            throw new ApiException(ApiStatusCode.BadRequest, "Колонки и поля профиля должны сопоставляться однозначно.");

        // FirstName, Surname and Email must each be mapped, matching the fields ValidateRows
        // requires.
        foreach (var required in new[] { UserImportField.FirstName, UserImportField.Surname, UserImportField.Email })
        {
            if (active.All(x => x.TargetFieldCode != required))
                throw new ApiException(ApiStatusCode.BadRequest, $"Обязательное поле {FieldCode(required)} не сопоставлено.");
        }
    }

    /// <summary>
    /// RowId is derived from SourceRowNumber, so repeated calls build the same ids; each mapped
    /// field appears in every row, and a row shorter than a mapped index yields an empty string
    /// that later normalizes to null and fails as required.
    /// </summary>
    private static List<UserImportRowRequest> MapSessionRows(
        UserImportSession session,
        IEnumerable<UserImportMappingDto> mapping)
    {
        var active = mapping.Where(x => !x.Ignore).ToArray();
        return [..session.Rows.Select(row => new UserImportRowRequest
        {
            RowId = SourceRowId(row.SourceRowNumber),
            SourceRowNumber = row.SourceRowNumber,
            Fields = active.ToDictionary(
                x => x.TargetFieldCode!.Value,
                x => row.Values.ElementAtOrDefault(x.SourceColumnIndex) ?? string.Empty,
                comparer: null)
        })];
    }

    // Сессионная строка уже имеет стабильный SourceRowNumber, поэтому RowId создаётся сервером
    // детерминированно. Так двойное нажатие использует тот же idempotency key, даже после потери ответа.
    private static string SourceRowId(int sourceRowNumber) => "row-" + sourceRowNumber;

    /// <summary>
    /// A null id falls back to the user's own customer; the id arrives as long and must fit an int,
    /// so 0, negatives and 2147483648 are refused before any lookup.
    /// </summary>
    private int ResolveCustomer(long? id, User currentUser)
    {
        var value = id ?? currentUser.CustomerId;
        if (value <= 0 || value > int.MaxValue)
            throw new ApiException(ApiStatusCode.BadRequest, "Не выбрано подразделение.");

        var customerId = (int)value;
        if (_customersService.GetById(customerId) is null)
            throw new ApiException(ApiStatusCode.BadRequest, "Подразделение не найдено.");
        if (!_scopeAccessService.HasAccess(currentUser, customerId))
            throw new ApiException(ApiStatusCode.Forbidden, "Нет доступа к подразделению.");

        return customerId;
    }

    /// <summary>
    /// Only custom, temporary and personal roles can be given to imported users; a null role is
    /// excluded.
    /// </summary>
    private static bool IsImportAssignableRole(Role role) => role?.Type is RoleType.Custom or RoleType.Temporary or RoleType.Personal;

    private PasswordSecurity GetPasswordSecurity(int customerId)
        => _customerSettingsService.Get(customerId)?.PasswordSecurity ??
           _customerSettingsService.GetDefaultPackSettings().PasswordSecurity;

    /// <summary>
    /// The name is the customer's Title, else its Company, and null when the customer is not found.
    /// </summary>
    private UserImportReferenceDto CustomerReference(int id)
    {
        var customer = _customersService.GetById(id);
        return new UserImportReferenceDto { Id = id, Name = customer?.Title ?? customer?.Company };
    }

    /// <summary>
    /// A request without settings skips the check; otherwise all four options must equal the
    /// preview's, with encoding names compared without case.
    /// </summary>
    private static void ValidateSettings(UserImportSettingsDto? actual, UserImportSettingsDto expected)
    {
        if (actual is null)
            return;
        if (!string.Equals(actual.Encoding, expected.Encoding, StringComparison.OrdinalIgnoreCase) ||
            actual.ColumnSeparator != expected.ColumnSeparator ||
            actual.TextQualifier != expected.TextQualifier ||
            actual.FirstRowContainsHeaders != expected.FirstRowContainsHeaders)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Настройки CSV не совпадают с сессией импорта.");
        }
    }

    private static bool IsFileMode(UserImportRowsRequest request) => request.Mode == UserImportMode.File;

    /// <summary>
    /// Gives the request fingerprint fixed text codes instead of numeric enum values; an unlisted
    /// value writes an empty string.
    /// </summary>
    private static string SeparatorCode(UserImportColumnSeparator separator) =>
        separator switch
        {
            UserImportColumnSeparator.Comma => "comma",
            UserImportColumnSeparator.Semicolon => "semicolon",
            UserImportColumnSeparator.Colon => "colon",
            UserImportColumnSeparator.Tab => "tab",
            UserImportColumnSeparator.Space => "space",
            _ => string.Empty
        };

    private static string QualifierCode(UserImportTextQualifier qualifier) =>
        qualifier switch
        {
            UserImportTextQualifier.DoubleQuote => "doubleQuote",
            UserImportTextQualifier.SingleQuote => "singleQuote",
            _ => string.Empty
        };

    /// <summary>
    /// Only builds the exception; callers throw it, carrying the HTTP status, numeric code and
    /// machine message.
    /// </summary>
    private static ApiException SessionError(ApiStatusCode status, int code, string machineMessage) =>
        new(status, code, machineMessage);

    private static UserImportReferenceDto Reference(Role role) => new()
    {
        Id = role.Id,
        Name = role.Name,
        CustomerId = role.CustomerId
    };

    /// <summary>
    /// The user's culture is preferred, then the customer's; the looked-up text is used with
    /// string.Format and the column number as its one argument.
    /// </summary>
    private string GetGeneratedColumnNameFormat(User currentUser)
    {
        var culture = currentUser.Culture;
        if (string.IsNullOrWhiteSpace(culture))
            culture = _customersService.GetById(currentUser.CustomerId)?.Culture;

        var normalizedCulture = culture.NormalizeCulture();
        return _messageSettingsService.GetByKey(GeneratedColumnNameKey, normalizedCulture)!;
    }

    /// <summary>
    /// With a header row the header text decides the suggestion; without one, the column's position
    /// in DefaultFieldsWithoutHeaders.
    /// </summary>
    private static UserImportField? SuggestField(string header, int columnIndex, bool firstRowContainsHeaders) =>
        firstRowContainsHeaders
            ? UserImportHeaderResolver.SuggestField(header)
            : columnIndex >= 0 && columnIndex < DefaultFieldsWithoutHeaders.Length
                ? DefaultFieldsWithoutHeaders[columnIndex]
                : null;

    // E-mail и логин считаются case-insensitive; то же значение участвует в валидации, confirmFingerprint
    // и созданном пользователе. Остальные поля являются пользовательскими данными и не приводятся к нижнему регистру.
    private static Dictionary<UserImportField, string?> NormalizeFields(IDictionary<UserImportField, string>? fields)
    {
        var result = (fields ?? new Dictionary<UserImportField, string>())
            .ToDictionary(
                x => x.Key,
                x => string.IsNullOrWhiteSpace(x.Value) ? null : x.Value.Trim());

        foreach (var field in new[] { UserImportField.Email, UserImportField.Login })
        {
            if (result.TryGetValue(field, out var value) && value is not null)
                result[field] = value.ToLowerInvariant();
        }

        return result;
    }

    // Канонический «отпечаток» подтверждения. Строки сортируются по SourceRowNumber и RowId. Дубли и
    // порядок ролей канонизируются, т.к. на подтверждении значимо только их множество.
    private static string CreateConfirmFingerprint(
        UserImportMode mode,
        int customerId,
        IEnumerable<UserImportRowRequest> rows)
    {
        // BinaryWriter prefixes each string with its length, so "ab" followed by "c" and "a"
        // followed by "bc" give different bytes.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(customerId);
        writer.Write((int)mode);
        // Rows without a source number sort after all file rows, then by RowId, so the same rows
        // sent in another order give the same hash.
        var orderedRows = rows.OrderBy(x => x.SourceRowNumber ?? int.MaxValue).ThenBy(x => x.RowId, StringComparer.Ordinal).ToArray();
        writer.Write(orderedRows.Length);
        foreach (var row in orderedRows)
        {
            writer.Write(row.RowId ?? string.Empty);
            writer.Write(row.SourceRowNumber.HasValue);
            if (row.SourceRowNumber.HasValue)
                writer.Write(row.SourceRowNumber.Value);
            var fields = NormalizeFields(row.Fields)
                .OrderBy(x => FieldCode(x.Key), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            writer.Write(fields.Length);
            foreach (var field in fields)
            {
                writer.Write(FieldCode(field.Key).ToLowerInvariant());
                writer.Write(field.Value ?? string.Empty);
            }

            // Example: role ids [3, 1, 3] are written as count 2, then 1 and 3.
            var roleIds = (row.RoleIds ?? []).Distinct().OrderBy(x => x).ToArray();
            writer.Write(roleIds.Length);
            foreach (var roleId in roleIds)
            {
                writer.Write(roleId);
            }
        }

        // Upper-case hex of SHA-256, 64 characters, compared ordinally with the stored value.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    // Отпечаток запроса без строк: режим, подразделение, настройки CSV, сопоставление колонок и число строк.
    private static string CreateRequestFingerprint(UserImportRowsRequest request)
    {
        // Presence flags are written before optional parts, so an absent customer or settings stay
        // distinct from a zero or empty one.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write((int)request.Mode);
        writer.Write(request.CustomerId.HasValue);
        if (request.CustomerId.HasValue)
            writer.Write(request.CustomerId.Value);
        var settings = request.Settings;
        writer.Write(settings is not null);
        if (settings is not null)
        {
            writer.Write(settings.Encoding ?? string.Empty);
            writer.Write(SeparatorCode(settings.ColumnSeparator));
            writer.Write(QualifierCode(settings.TextQualifier));
            writer.Write(settings.FirstRowContainsHeaders);
        }

        // Mapping entries are sorted by column and field code, so their order in the request does
        // not change the hash.
        var mapping = (request.Mapping ?? [])
            .OrderBy(x => x.SourceColumnIndex)
            .ThenBy(x => x.TargetFieldCode.HasValue ? FieldCode(x.TargetFieldCode.Value) : string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        writer.Write(mapping.Length);
        foreach (var item in mapping)
        {
            writer.Write(item.SourceColumnIndex);
            writer.Write(item.TargetFieldCode.HasValue ? FieldCode(item.TargetFieldCode.Value).ToLowerInvariant() : string.Empty);
            writer.Write(item.Ignore);
        }

        // Only the number of rows is written, not their contents.
        writer.Write(request.Rows?.Count ?? 0);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Copies the field dictionary and role list so later changes to the row do not reach the
    /// request; null ones become empty.
    /// </summary>
    private static UserImportRowRequest CloneRow(UserImportRowRequest row) => new()
    {
        RowId = row.RowId,
        SourceRowNumber = row.SourceRowNumber,
        Fields = new Dictionary<UserImportField, string>(row.Fields ?? new Dictionary<UserImportField, string>()),
        RoleIds = row.RoleIds?.ToList() ?? []
    };

    /// <summary>
    /// A missing key and a null or empty value are treated alike.
    /// </summary>
    private static void Required(
        IReadOnlyDictionary<UserImportField, string?> fields,
        UserImportField field,
        string message,
        List<UserImportFieldErrorDto> errors)
    {
        if (string.IsNullOrEmpty(fields.GetValueOrDefault(field)))
            AddError(errors, field, "REQUIRED_FIELD", message);
    }

    /// <summary>
    /// Profile field errors use the field code, while role errors use the literal "roles".
    /// </summary>
    private static void AddError(List<UserImportFieldErrorDto> errors, UserImportField field, string code, string message)
        => AddError(errors, FieldCode(field), code, message);

    private static void AddError(List<UserImportFieldErrorDto> errors, string field, string code, string message)
        => errors.Add(new UserImportFieldErrorDto { Field = field, Code = code, Message = message });

    private static string FieldCode(UserImportField field) => UserImportHeaderResolver.FieldCode(field);

    /// <summary>
    /// Every row is reported as Failed, valid ones included, because nothing is created when any
    /// row is invalid.
    /// </summary>
    private static UserImportConfirmResponse ToFailedConfirm(UserImportValidationResponse validation) => new()
    {
        TotalCount = validation.Summary.Total,
        CreatedCount = 0,
        FailedCount = validation.Summary.Invalid,
        Status = UserImportStatus.Failed,
        Results = [..validation.Rows.Select(x => new UserImportConfirmRowResultDto
        {
            RowId = x.RowId,
            SourceRowNumber = x.SourceRowNumber,
            Status = UserImportRowStatus.Failed,
            Fields = x.Fields,
            Organization = x.Organization,
            Roles = x.Roles,
            Errors = x.Errors
        })]
    };

    /// <summary>
    /// Result of PrepareRows: Session is null for manual imports without an import id, and Rows are
    /// working copies that ValidateRows may change.
    /// </summary>
    private sealed record PreparedImport(
        UserImportSession? Session,
        int CustomerId,
        List<UserImportRowRequest> Rows);
}
