/*
 * Imports users into a customer (organization unit) in up to three calls: preview, validate and
 * confirm. Preview parses an uploaded CSV into an in-memory session keyed by a random id. Validate
 * checks rows for required fields, duplicates, existing users, roles and password policy. Confirm
 * creates the users inside one transaction. Validate and confirm both go through PrepareRows,
 * which resolves the session and customer, clones or maps the rows and fingerprints each row's
 * password state. A SHA-256 fingerprint of the confirmed data is kept on the session and, when
 * ImportId is set, in a durable operation record, so a repeated confirm gets the stored response
 * and a different one gets 409 Conflict.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserImport;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using PasswordSecurity = Storage.Server.Services.Settings.Entities.CustomerSetting.PasswordSecurity;

namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class UserImportApiService : IUserImportApiService
{
	/// <summary>
	/// Cleanup throttle. Because _nextDurableCleanupUtc is static, compaction runs at most once per
	/// 10 minutes in the whole process, not once per service instance.
	/// </summary>
	private static readonly TimeSpan DurableCleanupInterval = TimeSpan.FromMinutes(10);
	/// <summary>
	/// Guards reads and writes of the static _nextDurableCleanupUtc when confirms run concurrently.
	/// </summary>
	private static readonly object DurableCleanupSync = new();
	/// <summary>
	/// Used for both writing and reading durable records. Invariant culture makes stored responses
	/// round-trip the same whatever the thread culture, and TypeNameHandling.None means no type
	/// names are written or honoured on read.
	/// </summary>
	private static readonly JsonSerializerSettings DurableJsonSettings = new()
	{
		Culture = CultureInfo.InvariantCulture,
		Formatting = Newtonsoft.Json.Formatting.None,
		TypeNameHandling = TypeNameHandling.None
	};
	/// <summary>
	/// 10 * 1024 * 1024 = 10,485,760 bytes. Used only when UserImport:MaxFileSizeBytes is absent
	/// from configuration.
	/// </summary>
	private const long DefaultMaxFileSize = 10L * 1024L * 1024L;
	private const int DefaultPreviewSamples = 3;
	private const int DefaultTtlMinutes = 30;
	/// <summary>
	/// Durable operation records expire 30 days after confirm, while sessions expire after the
	/// configured TTL (30 minutes by default).
	/// </summary>
	private const int DurableOperationDays = 30;
	/// <summary>
	/// Limits each CompactExpired call to 100 expired records. Any remaining records wait for later
	/// runs.
	/// </summary>
	private const int DurableCleanupBatchSize = 100;
	/// <summary>
	/// Static and shared by all instances. MinValue makes the first confirm after process start run
	/// cleanup.
	/// </summary>
	private static DateTime _nextDurableCleanupUtc = DateTime.MinValue;
	/// <summary>
	/// Holds every declared enum value. ValidateMapping uses it to reject numeric field codes that
	/// deserialize into the enum but are not declared members.
	/// </summary>
	private static readonly HashSet<UserImportField> AllowedFields =
		Enum.GetValues<UserImportField>().ToHashSet();
	/// <summary>
	/// Built at type initialization from each member's EnumMember value, compared
	/// case-insensitively. FieldCode requires exactly one EnumMember attribute per member, and two
	/// members sharing a code would make ToDictionary throw.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, UserImportField> SystemFieldsByCode =
		Enum.GetValues<UserImportField>().ToDictionary(
			FieldCode,
			x => x,
			StringComparer.OrdinalIgnoreCase);

	private readonly IUserImportCsvParser _csvParser;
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
	private readonly ILogger<UserImportApiService> _logger;
	private readonly long _maxFileSize;
	private readonly int _previewSamples;
	private readonly TimeSpan _sessionTtl;

	/// <summary>
	/// Read once per instance. Missing keys fall back to the constants above, and the TTL is
	/// configured in minutes.
	/// </summary>
	public UserImportApiService(
		IUserImportCsvParser csvParser,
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
		IConfiguration configuration,
		ILogger<UserImportApiService> logger)
	{
		_csvParser = csvParser;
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
		_logger = logger;
		_maxFileSize = configuration.GetValue("UserImport:MaxFileSizeBytes", DefaultMaxFileSize);
		_previewSamples = configuration.GetValue("UserImport:PreviewSampleCount", DefaultPreviewSamples);
		_sessionTtl = TimeSpan.FromMinutes(
			configuration.GetValue("UserImport:SessionTtlMinutes", DefaultTtlMinutes));
	}

	/// <summary>
	/// Customer resolution runs first, so an access or unknown-customer error is reported before
	/// any file check. The file is then rejected if it is empty, over _maxFileSize, or not named
	/// *.csv.
	/// </summary>
	public async Task<UserImportFilePreviewResponse> PreviewFileAsync(
		UserImportFilePreviewRequest request,
		User currentUser,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);

		var customerId = ResolveCustomer(request.CustomerId, currentUser);
		if (request.File == null || request.File.Length == 0)
		{
			throw new ApiException(ApiStatusCode.BadRequest, (int)ExceptionApi.UserImportFileEmpty,
				"USER_IMPORT_FILE_EMPTY");
		}

		if (request.File.Length > _maxFileSize)
		{
			throw new ApiException(ApiStatusCode.BadRequest, (int)ExceptionApi.UserImportFileTooLarge,
				"USER_IMPORT_FILE_TOO_LARGE");
		}

		// Path.GetFileName keeps only the leaf of the client-supplied name, and that leaf is what
		// the session stores and the log records. The extension comparison ignores case, so
		// "USERS.CSV" is accepted.
		var fileName = Path.GetFileName(request.File.FileName);
		if (!string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
		{
			throw new ApiException(ApiStatusCode.BadRequest, (int)ExceptionApi.UserImportInvalidFileType,
				"USER_IMPORT_INVALID_FILE_TYPE");
		}

		// These settings are saved on the session. In file mode, ValidateSettings later compares
		// any settings the client resends against them.
		var settings = new UserImportSettingsDto
		{
			Encoding = request.Encoding,
			ColumnSeparator = request.ColumnSeparator,
			TextQualifier = request.TextQualifier,
			FirstRowContainsHeaders = request.FirstRowContainsHeaders
		};
		var stopwatch = Stopwatch.StartNew();
		await using var stream = request.File.OpenReadStream();
		var document = await _csvParser.ParseAsync(stream, settings, cancellationToken).ConfigureAwait(false);
		// 32 random bytes become a 64-character hex id, which fits within the 128-character
		// ImportId limit enforced in PrepareRows.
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
		// Columns whose header is recognised as a password column are marked on the session before
		// it is saved. The same check below leaves their SampleValues empty, so password values
		// are never echoed in the preview.
		foreach (var columnIndex in document.Headers
			         .Select((header, index) => (header, index))
			         .Where(x => SuggestField(x.header) == UserImportField.Password)
			         .Select(x => x.index))
		{
			session.MarkPasswordSourceColumn(columnIndex);
		}

		// The session is saved before the response is built, so the returned ImportId can be used
		// right away by validate and confirm.
		_sessionStorage.Save(session);

		_logger.LogInformation(
			"Создана сессия импорта {ImportId}. UserId:{UserId}; CustomerId:{CustomerId}; FileName:{FileName}; FileSize:{FileSize}; RowCount:{RowCount}; DurationMs:{DurationMs}",
			importId,
			currentUser.Id,
			customerId,
			fileName,
			request.File.Length,
			document.Rows.Count,
			stopwatch.ElapsedMilliseconds);

		// SourceColumnId is derived from the index, for example "column-0". Sample values are the
		// first _previewSamples distinct non-blank values in row order. ElementAtOrDefault yields
		// null for rows shorter than the header, and the blank filter then drops them.
		return new UserImportFilePreviewResponse
		{
			ImportId = importId,
			FileName = fileName,
			Settings = settings,
			TotalRows = document.Rows.Count,
			Columns = document.Headers.Select((header, index) =>
			{
				var field = SuggestField(header);
				return new UserImportSourceColumnDto
				{
					SourceColumnId = $"column-{index}",
					SourceColumnIndex = index,
					SourceName = header,
					SuggestedFieldCode = field,
					SampleValues = field == UserImportField.Password
						? []
						: document.Rows
							.Select(row => row.Values.ElementAtOrDefault(index))
							.Where(value => !string.IsNullOrWhiteSpace(value))
							.Distinct(StringComparer.Ordinal)
							.Take(_previewSamples)
							.ToList()!
				};
			}).ToList()
		};
	}

	/// <summary>
	/// The work is synchronous and wrapped in Task.FromResult. PrepareRows can write passwords into
	/// the session, so validating also updates the session's password state that a later confirm
	/// relies on.
	/// </summary>
	public Task<UserImportValidationResponse> ValidateAsync(
		UserImportRowsRequest request,
		User currentUser,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);

		var prepared = PrepareRows(
			request,
			currentUser,
			IsFileMode(request));
		return Task.FromResult(ValidateRows(prepared.Rows, prepared.CustomerId, currentUser, cancellationToken));
	}

	public async Task<UserImportConfirmResponse> ConfirmAsync(
		UserImportRowsRequest request,
		User currentUser,
		string serverUrl,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);

		// Durable records are checked before the in-memory session. A retry after the session has
		// expired, or after a process restart, still gets the stored result instead of creating
		// users a second time.
		var requestUtc = DateTime.UtcNow;
		TryCompactExpiredOperations(requestUtc);
		var durableOperation = string.IsNullOrWhiteSpace(request.ImportId)
			? null
			: _operationRepository.Get(request.ImportId, requestUtc);
		if (durableOperation is not null)
		{
			return ResolveDurableRetry(request, currentUser, durableOperation);
		}
		// An expired record is told apart from an unknown id, so a confirm for an old ImportId
		// gets 410 Gone rather than being run as a new import.
		if (!string.IsNullOrWhiteSpace(request.ImportId)
		    && _operationRepository.IsExpired(request.ImportId, requestUtc))
		{
			throw SessionError(ApiStatusCode.Gone, (int)ExceptionApi.UserImportOperationExpired,
				"USER_IMPORT_OPERATION_EXPIRED");
		}

		var prepared = PrepareRows(
			request,
			currentUser,
			IsFileMode(request));
		// Only confirms that have a session take its lock; a manual confirm without ImportId runs
		// unlocked. The wait sits outside the try, so a cancelled wait does not reach the Release
		// in finally.
		if (prepared.Session != null)
		{
			await prepared.Session.ConfirmLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		try
		{
			// Expiry is checked again after the lock is taken, because waiting may outlast the
			// TTL. When Session is null, the lifted comparison is false.
			if (prepared.Session?.ExpiresAtUtc <= DateTime.UtcNow)
			{
				throw SessionError(ApiStatusCode.Gone, (int)ExceptionApi.UserImportSessionExpired,
					"USER_IMPORT_SESSION_EXPIRED");
			}

			// The fingerprint is computed before validation, so a repeated confirm with identical
			// data returns the cached response without validating again or creating anything.
			var fingerprint = CreateConfirmFingerprint(request.Mode, prepared.CustomerId, prepared.Rows, prepared.Passwords);
			if (prepared.Session?.IsConfirmed == true)
			{
				if (string.Equals(prepared.Session.ConfirmFingerprint, fingerprint, StringComparison.Ordinal))
				{
					return prepared.Session.ConfirmResponse!;
				}
				throw SessionError(ApiStatusCode.Conflict, (int)ExceptionApi.UserImportAlreadyConfirmed,
					"USER_IMPORT_ALREADY_CONFIRMED");
			}

			// Validation always runs again here. If any row is invalid, a Failed response is
			// returned instead of an exception, and no user is created.
			var validation = ValidateRows(prepared.Rows, prepared.CustomerId, currentUser, cancellationToken);
			if (!validation.Summary.CanImport)
			{
				return ToFailedConfirm(validation);
			}

			// ToDictionary cannot hit a duplicate key here, because PrepareRows rejects blank or
			// repeated RowIds.
			var validationByRow = validation.Rows.ToDictionary(x => x.RowId, StringComparer.Ordinal);
			var results = new List<UserImportConfirmRowResultDto>(prepared.Rows.Count);
			var passwordSecurity = GetPasswordSecurity(prepared.CustomerId);
			UserImportConfirmResponse response;
			try
			{
				// User creation, role assignment and the durable record share this transaction.
				// The using disposes it whether or not Commit is reached.
				using var transaction = _transactionalSessionProvider.BeginTransaction(
					ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);
				foreach (var row in prepared.Rows)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var fields = NormalizeFields(row.Fields);
					var password = fields.GetValueOrDefault(UserImportField.Password);
					// An absent or blank password is replaced by one generated under the
					// customer's policy. Only supplied passwords were checked against that policy
					// during validation.
					if (string.IsNullOrEmpty(password))
					{
						password = PasswordHelper.GeneratePassword(passwordSecurity);
					}

					// Login falls back to Email. The indexers on Email, FirstName and LastName do
					// not throw because validation required those fields to be non-empty.
					var login = fields.GetValueOrDefault(UserImportField.Login) ?? fields[UserImportField.Email];
					var added = _registrationService.AddUserByAdmin(new AddAdminUserRequest
					{
						CustomerId = prepared.CustomerId,
						FirstName = fields[UserImportField.FirstName],
						Surname = fields[UserImportField.LastName],
						MiddleName = fields.GetValueOrDefault(UserImportField.AdditionalName),
						Position = fields.GetValueOrDefault(UserImportField.Position),
						Email = fields[UserImportField.Email],
						Login = login,
						Password = password,
						UserType = UserType.Local,
						UserStatus = UserStatus.Unlocked,
						IsConfirmed = false,
						IsNewUser = true,
						AlreadyCallTryFound = true,
						UrlServerName = serverUrl
					});
					var createdUser = _userService.Get(added.Id, false);
					// RoleIds may have been filled by ResolveReferences during ValidateRows, which
					// mutates these same row objects. Roles named in the Role or Groups columns
					// therefore arrive here as ids.
					var roleIds = row.RoleIds?.Distinct().ToArray() ?? [];
					_roleService.UpdateRoles(roleIds, createdUser, currentUser);
					// Auditor roles are left out of the roles reported for the row.
					var roles = _roleService.GetAssignedByUser(createdUser)
						.Where(x => x.Type != RoleType.Auditor)
						.ToList();
					// Called for each created user while still inside the transaction.
					_emailNotifyService.ResetPasswordByUser(createdUser, null);

					var validated = validationByRow[row.RowId];
					results.Add(new UserImportConfirmRowResultDto
					{
						RowId = row.RowId,
						SourceRowNumber = row.SourceRowNumber,
						Status = UserImportRowStatus.Created,
						UserId = createdUser.Id,
						Fields = WithoutPassword(fields),
						Organization = validated.Organization,
						Roles = roles.Select(Reference).ToList()
					});
				}

				response = new UserImportConfirmResponse
				{
					TotalCount = results.Count,
					CreatedCount = results.Count,
					FailedCount = 0,
					Status = UserImportStatus.Success,
					Results = results
				};
				// A durable record is written only when ImportId is present. It stores the
				// serialized response, both fingerprints and the password fingerprints (hashes,
				// not passwords), so a later retry can be matched without the plain passwords.
				if (!string.IsNullOrWhiteSpace(request.ImportId))
				{
					_operationRepository.Add(new UserImportOperation
					{
						ImportId = request.ImportId,
						OwnerUserId = currentUser.Id,
						CustomerId = prepared.CustomerId,
						Mode = request.Mode,
						Fingerprint = fingerprint,
						RequestFingerprint = CreateRequestFingerprint(request),
						ConfirmResponse = JsonConvert.SerializeObject(response, DurableJsonSettings),
						PasswordFingerprints = JsonConvert.SerializeObject(prepared.Passwords, DurableJsonSettings),
						CreatedAtUtc = DateTime.UtcNow,
						ExpiresAtUtc = DateTime.UtcNow.AddDays(DurableOperationDays)
					});
				}
				transaction.Commit();
			}
			catch (Exception) when (!string.IsNullOrWhiteSpace(request.ImportId))
			{
				var persisted = _operationRepository.Get(request.ImportId, DateTime.UtcNow);
				if (persisted is not null)
				{
					return ResolveDurableRetry(request, currentUser, persisted);
				}
				throw;
			}
			// Session state changes only after the commit succeeds. Plain passwords are dropped
			// once their fingerprints are saved, so a repeated confirm can still reproduce the
			// same fingerprint.
			if (prepared.Session != null)
			{
				prepared.Session.IsConfirmed = true;
				prepared.Session.ConfirmFingerprint = fingerprint;
				prepared.Session.ConfirmResponse = response;
				prepared.Session.SaveConfirmedPasswordFingerprints(prepared.Passwords);
				prepared.Session.ClearPasswords();
			}
			_logger.LogInformation(
				"Импорт {ImportId} завершён. UserId:{UserId}; CustomerId:{CustomerId}; CreatedCount:{CreatedCount}; InvitationsDurable:{InvitationsDurable}",
				request.ImportId, currentUser.Id, prepared.CustomerId, response.CreatedCount, response.CreatedCount);
			return response;
		}
		finally
		{
			// Paired with the WaitAsync above and runs only when a session exists.
			prepared.Session?.ConfirmLock.Release();
		}
	}

	/// <summary>
	/// Rejects other users with 403 and a different mode or customer with 409. With rows present,
	/// it rebuilds the confirm fingerprint from those rows and the stored customer. Without rows,
	/// for example a file-mode confirm that sent only a mapping, it compares the request
	/// fingerprint instead.
	/// </summary>
	private UserImportConfirmResponse ResolveDurableRetry(
		UserImportRowsRequest request,
		User currentUser,
		UserImportOperation operation)
	{
		if (operation.OwnerUserId != currentUser.Id)
		{
			throw SessionError(ApiStatusCode.Forbidden, (int)ExceptionApi.UserImportSessionForbidden,
				"USER_IMPORT_SESSION_FORBIDDEN");
		}
		if (operation.Mode != request.Mode
		    || request.CustomerId.HasValue && request.CustomerId.Value != operation.CustomerId)
		{
			throw SessionError(ApiStatusCode.Conflict, (int)ExceptionApi.UserImportAlreadyConfirmed,
				"USER_IMPORT_ALREADY_CONFIRMED");
		}

		var isSameRetry = false;
		if (request.Rows?.Count > 0)
		{
			var storedPasswords = DeserializePasswordFingerprints(operation);
			var retryRows = request.Rows.Select(CloneRow).ToList();
			var retryPasswords = new Dictionary<string, UserImportPasswordFingerprint>(StringComparer.Ordinal);
			// For each retry row, an explicit Password field is fingerprinted again (blank counts
			// as Cleared), and an absent one reuses the stored fingerprint. A row with neither has
			// no way to match and is a conflict.
			foreach (var row in retryRows)
			{
				if (row.Fields.TryGetValue(UserImportField.Password, out var password))
				{
					retryPasswords[row.RowId] = string.IsNullOrEmpty(password)
						? PasswordFingerprint(UserImportPasswordState.Cleared, null)
						: PasswordFingerprint(UserImportPasswordState.Specified, password);
				}
				else if (!storedPasswords.TryGetValue(row.RowId, out var storedPassword))
				{
					return ConflictConfirmedImport();
				}
				else
				{
					retryPasswords[row.RowId] = storedPassword;
				}
			}
			isSameRetry = string.Equals(
				operation.Fingerprint,
				CreateConfirmFingerprint(
					request.Mode,
					operation.CustomerId,
					retryRows,
					retryPasswords),
				StringComparison.Ordinal);
		}
		else
		{
			isSameRetry = string.Equals(
				operation.RequestFingerprint,
				CreateRequestFingerprint(request),
				StringComparison.Ordinal);
		}
		// ConflictConfirmedImport throws, so this return never completes normally. It only
		// satisfies the method's return type.
		if (!isSameRetry)
		{
			return ConflictConfirmedImport();
		}

		return DeserializeConfirmResponse(operation);
	}

	/// <summary>
	/// Any JSON error, null document, blank key, undefined state, Specified entry without a 32-byte
	/// SHA-256 hash, or other state carrying a hash ends in a logged 500 "corrupted" error.
	/// </summary>
	private Dictionary<string, UserImportPasswordFingerprint> DeserializePasswordFingerprints(
		UserImportOperation operation)
	{
		try
		{
			var passwords = JsonConvert.DeserializeObject<Dictionary<string, UserImportPasswordFingerprint>>(
				operation.PasswordFingerprints,
				DurableJsonSettings)
				?? throw new JsonSerializationException();
			// Один коллекционный CLR-shape сериализуется без полиморфных ключей; любой нестандартный
			// документ считается повреждённым durable-результатом, а не legacy-форматом.
			if (passwords.Any(x => string.IsNullOrWhiteSpace(x.Key)
			                       || x.Value is null
			                       || !Enum.IsDefined(x.Value.State)
			                       || (x.Value.State == UserImportPasswordState.Specified
			                           && x.Value.Hash?.Length != 32)
			                       || (x.Value.State != UserImportPasswordState.Specified && x.Value.Hash is not null)))
			{
				throw new JsonSerializationException();
			}

			return passwords;
		}
		catch (JsonException)
		{
			throw CorruptedOperation(operation.ImportId);
		}
	}

	/// <summary>
	/// A null result is treated like malformed JSON, and both end as the corrupted-operation error.
	/// </summary>
	private UserImportConfirmResponse DeserializeConfirmResponse(UserImportOperation operation)
	{
		try
		{
			return JsonConvert.DeserializeObject<UserImportConfirmResponse>(
				operation.ConfirmResponse,
				DurableJsonSettings) ?? throw new JsonSerializationException();
		}
		catch (JsonException)
		{
			throw CorruptedOperation(operation.ImportId);
		}
	}

	/// <summary>
	/// Logs and returns the exception without throwing it; each caller throws it.
	/// </summary>
	private ApiException CorruptedOperation(string importId)
	{
		_logger.LogError("Повреждён durable-результат импорта {ImportId}", importId);
		return SessionError(ApiStatusCode.InternalServerError, (int)ExceptionApi.UserImportOperationCorrupted,
			"USER_IMPORT_OPERATION_CORRUPTED");
	}

	/// <summary>
	/// Периодическая батч-очистка истёкших операций импорта: выполняется не чаще заданного
	/// интервала, ошибка очистки не влияет на результат импорта.
	/// </summary>
	private void TryCompactExpiredOperations(DateTime utcNow)
	{
		// The next run time is moved forward under the lock, before the repository call and
		// outside the try. Concurrent callers therefore skip, and a failed or slow compaction
		// still waits a full interval.
		lock (DurableCleanupSync)
		{
			if (utcNow < _nextDurableCleanupUtc)
			{
				return;
			}
			_nextDurableCleanupUtc = utcNow.Add(DurableCleanupInterval);
		}
		try
		{
			var compacted = _operationRepository.CompactExpired(
				utcNow,
				DurableCleanupBatchSize);
			if (compacted > 0)
			{
				_logger.LogInformation("Очищены тяжёлые данные истёкших операций импорта. Count:{Count}",
					compacted);
			}
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Не удалось очистить истёкшие операции импорта");
		}
	}

	/// <summary>
	/// Expression-bodied throw, typed to return a response so callers can write return
	/// ConflictConfirmedImport().
	/// </summary>
	private static UserImportConfirmResponse ConflictConfirmedImport() =>
		throw SessionError(ApiStatusCode.Conflict,
			(int)ExceptionApi.UserImportAlreadyConfirmed, "USER_IMPORT_ALREADY_CONFIRMED");

	/// <summary>
	/// requireSession is true in file mode, where an existing session is mandatory. In manual mode
	/// a session is used only when ImportId is given, and it is created here if it does not exist.
	/// </summary>
	private PreparedImport PrepareRows(
		UserImportRowsRequest request,
		User currentUser,
		bool requireSession)
	{
		if (request.Mode is not (UserImportMode.File or UserImportMode.Manual))
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Поддерживаются только режимы file и manual.");
		}

		UserImportSession? session = null;
		var canResolveManualSession = !requireSession && !string.IsNullOrWhiteSpace(request.ImportId);
		// ImportId поступает непосредственно от клиента для поиска сессии; длина ограничивается
		// контролируемой ошибкой 400.
		if (request.ImportId?.Length > 128)
		{
			throw new ApiException(ApiStatusCode.BadRequest, "ImportId превышает допустимую длину.");
		}
		// confirm для файлового импорта обязан идти через хранилище сессий, чтобы сработали защита
		// confirm-гонки и проверка владельца.
		if (requireSession || canResolveManualSession)
		{
			// Expired is 410 in both modes. NotFound is fatal only in file mode; in manual mode it
			// leads to lazy creation below.
			var lookup = _sessionStorage.Find(request.ImportId, out session);
			if (lookup == UserImportSessionLookupStatus.Expired)
			{
				throw SessionError(ApiStatusCode.Gone, (int)ExceptionApi.UserImportSessionExpired,
					"USER_IMPORT_SESSION_EXPIRED");
			}

			if (requireSession && lookup == UserImportSessionLookupStatus.NotFound)
			{
				throw SessionError(ApiStatusCode.NotFound, (int)ExceptionApi.UserImportSessionNotFound,
					"USER_IMPORT_SESSION_NOT_FOUND");
			}

			if (session != null)
			{
				ValidateSessionAccess(session, request, currentUser);
			}

			// In file mode, settings (if sent) must equal the ones stored at preview, and the
			// mapping is checked against the header count.
			if (requireSession)
			{
				ValidateSettings(request.Settings, session!.Settings);
				ValidateMapping(request.Mapping, session.Headers.Count);
			}
		}

		// When a session exists its customer wins. ValidateSessionAccess has already rejected a
		// different request.CustomerId. Without a session, ResolveCustomer checks existence and
		// access.
		var customerId = session != null ? session.CustomerId : ResolveCustomer(request.CustomerId, currentUser);
		// Client rows are cloned, so later mutation by PreparePasswords and ResolveReferences does
		// not touch the request. File mode without rows builds them from the session through the
		// mapping.
		var rows = !requireSession || request.Rows is { Count: not 0 }
			? request.Rows?.Select(CloneRow).ToList() ?? []
			: MapSessionRows(session!, request.Mapping);

		if (rows.Count == 0)
		{
			throw new ApiException(ApiStatusCode.BadRequest,
				"Импорт должен содержать хотя бы одну строку.");
		}

		// RowIds must be non-blank and unique under ordinal comparison, so "a" and "A" count as
		// different rows.
		if (rows.Any(x => string.IsNullOrWhiteSpace(x.RowId))
		    || rows.GroupBy(x => x.RowId, StringComparer.Ordinal).Any(x => x.Count() > 1))
		{
			throw new ApiException(ApiStatusCode.BadRequest,
				"RowId должен быть задан и уникален в пределах импорта.");
		}

		// In file mode each row must name a SourceRowNumber that exists in the session, and no
		// source row may appear twice. Rows built by MapSessionRows always pass.
		if (requireSession)
		{
			var sourceNumbers = session!.Rows.Select(x => x.SourceRowNumber).ToHashSet();
			if (rows.Any(x => !x.SourceRowNumber.HasValue || !sourceNumbers.Contains(x.SourceRowNumber.Value)))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Передана строка, отсутствующая в исходной сессии импорта.");
			if (rows.GroupBy(x => x.SourceRowNumber)
				.Any(x => x.Count() > 1))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Одна исходная строка не может быть передана несколько раз.");
		}

		// GetOrAdd may return a session another request created first under the same id. For that
		// reason owner, mode and customer are checked again on the returned session.
		if (canResolveManualSession && session is null)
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
			{
				throw new ApiException(ApiStatusCode.BadRequest,
					"Подразделение не совпадает с manual-сессией импорта.");
			}
		}

		// Runs last so that password state is read from and written to the final session, created
		// or found.
		var passwords = PreparePasswords(session, rows);
		return new PreparedImport(session, customerId, rows, passwords);
	}

	/// <summary>
	/// Builds one fingerprint per row and keeps the session in step. For example, if validate sent
	/// "Secret1" for row-1 and confirm omits the password, the stored value is copied back into the
	/// row and fingerprinted as Specified, exactly as before.
	/// </summary>
	private static Dictionary<string, UserImportPasswordFingerprint> PreparePasswords(
		UserImportSession? session,
		IEnumerable<UserImportRowRequest> rows)
	{
		var passwords = new Dictionary<string, UserImportPasswordFingerprint>(StringComparer.Ordinal);
		foreach (var row in rows)
		{
			if (!row.Fields.ContainsKey(UserImportField.Password))
			{
				// After confirmation the plain passwords are gone, so the fingerprint saved at
				// confirm time is used instead. This lets a repeated confirm hash to the same key.
				if (session?.IsConfirmed == true
				    && session.TryGetConfirmedPasswordFingerprint(row.RowId, out var confirmedPassword))
				{
					passwords[row.RowId] = confirmedPassword;
				}
				else if (session?.TryGetPassword(row.RowId, out var storedPassword) == true)
				{
					row.Fields[UserImportField.Password] = storedPassword!;
					passwords[row.RowId] = PasswordFingerprint(UserImportPasswordState.Specified, storedPassword);
				}
				else if (session?.IsPasswordCleared(row.RowId) == true)
				{
					passwords[row.RowId] = PasswordFingerprint(UserImportPasswordState.Cleared, null);
				}
				else
				{
					passwords[row.RowId] = PasswordFingerprint(UserImportPasswordState.Unchanged, null);
				}
				continue;
			}
			// A field that is present always overrides the session: an empty value clears the
			// stored password, and a non-empty value replaces it.
			var password = row.Fields[UserImportField.Password];
			if (string.IsNullOrEmpty(password))
			{
				session?.RemovePassword(row.RowId);
				passwords[row.RowId] = PasswordFingerprint(UserImportPasswordState.Cleared, null);
			}
			else
			{
				session?.SetPassword(row.RowId, password);
				passwords[row.RowId] = PasswordFingerprint(UserImportPasswordState.Specified, password);
			}
		}

		return passwords;
	}

	/// <summary>
	/// Checks run in a fixed order: the owner is checked first (403), then the mode, then the
	/// customer if the request names one (both 400).
	/// </summary>
	private static void ValidateSessionAccess(
		UserImportSession session,
		UserImportRowsRequest request,
		User currentUser)
	{
		if (session.OwnerUserId != currentUser.Id)
		{
			throw SessionError(ApiStatusCode.Forbidden, (int)ExceptionApi.UserImportSessionForbidden,
				"USER_IMPORT_SESSION_FORBIDDEN");
		}

		if (session.Mode != request.Mode)
		{
			throw new ApiException(ApiStatusCode.BadRequest,
				"Режим не совпадает с сессией импорта.");
		}
		if (request.CustomerId.HasValue && request.CustomerId.Value != session.CustomerId)
		{
			throw new ApiException(ApiStatusCode.BadRequest,
				"Подразделение не совпадает с сессией импорта.");
		}
	}

	/// <summary>
	/// Shared by validate and confirm. Lookups are done once for all rows, then each row collects
	/// its own errors. A row is valid only if it has no errors, and CanImport requires every row to
	/// be valid.
	/// </summary>
	private UserImportValidationResponse ValidateRows(
		List<UserImportRowRequest> rows,
		int customerId,
		User currentUser,
		CancellationToken cancellationToken)
	{
		var normalized = rows
			.Select(x => (Row: x, Fields: NormalizeFields(x.Fields)))
			.ToList();
		// Roles the current user may assign in this customer, limited to the System, Domain and
		// Custom types.
		var available = _customersService.GetAvailableRoles(currentUser,
			new GetAvailableRolesRequest { CustomerIds = [customerId], ByAccess = true })
			.Where(IsImportAssignableRole)
			.ToArray();
		var availableRoleIds = available.Select(x => x.Id).ToHashSet();
		// Only names that occur once (case-insensitive) can be resolved. An ambiguous name is left
		// out and later ends as ROLE_NOT_FOUND.
		var rolesByName = available
			.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
			.Where(x => x.Count() == 1)
			.ToDictionary(x => x.Key, x => x.Single().Id, StringComparer.OrdinalIgnoreCase);
		ResolveReferences(normalized, rolesByName);
		// Ids of zero or below, including the long.MinValue placeholder from ResolveReferences,
		// are never looked up. Rows naming them therefore fail the role count check.
		var requestedRoleIds = rows
			.SelectMany(x => x.RoleIds ?? [])
			.Where(x => x > 0)
			.Distinct()
			.ToArray();
		var rolesById = _roleService.GetRoles(requestedRoleIds).ToDictionary(x => x.Id);
		var logins = rows
			.SelectMany(x =>
			{
				var fields = NormalizeFields(x.Fields);
				return new[] { fields.GetValueOrDefault(UserImportField.Email), fields.GetValueOrDefault(UserImportField.Login) ?? fields.GetValueOrDefault(UserImportField.Email) };
			})
			.Where(x => !string.IsNullOrEmpty(x))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		// One query covers all emails and logins. A row conflicts if its email or login equals any
		// existing user's login, email or contact email, ignoring case.
		var existing = _userService.GetByLoginsOrEmails(logins)
			.SelectMany(x => new[] { x.Login, x.Email, x.Contact?.Email })
			.Where(x => !string.IsNullOrEmpty(x))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var passwordSecurity = GetPasswordSecurity(customerId);
		var organization = CustomerReference(customerId);
		var duplicateEmails = normalized.Where(x => !string.IsNullOrEmpty(x.Fields.GetValueOrDefault(UserImportField.Email))).GroupBy(x => x.Fields[UserImportField.Email], StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Login falls back to Email, so two rows without logins but with the same email are also
		// reported as duplicate logins.
		var duplicateLogins = normalized.Select(x => x.Fields.GetValueOrDefault(UserImportField.Login) ?? x.Fields.GetValueOrDefault(UserImportField.Email)).Where(x => !string.IsNullOrEmpty(x)).GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

		var results = new List<UserImportRowValidationDto>(rows.Count);
		foreach (var item in normalized)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var errors = new List<UserImportFieldErrorDto>();
			Required(item.Fields, UserImportField.FirstName, "Имя обязательно.", errors);
			Required(item.Fields, UserImportField.LastName, "Фамилия обязательна.", errors);
			Required(item.Fields, UserImportField.Email, "Email обязателен.", errors);
			var email = item.Fields.GetValueOrDefault(UserImportField.Email);
			if (!string.IsNullOrEmpty(email) && !MailAddress.TryCreate(email, out _))
				AddError(errors, UserImportField.Email, "INVALID_EMAIL", "Некорректный формат email.");
			if (!string.IsNullOrEmpty(email) && duplicateEmails.Contains(email))
				AddError(errors, UserImportField.Email, "EMAIL_DUPLICATE_IN_FILE", "Email повторяется в файле.");
			if (!string.IsNullOrEmpty(email) && existing.Contains(email))
				AddError(errors, UserImportField.Email, "EMAIL_ALREADY_EXISTS", "Пользователь с таким email уже существует.");
			var login = item.Fields.GetValueOrDefault(UserImportField.Login) ?? email;
			if (!string.IsNullOrEmpty(login) && duplicateLogins.Contains(login))
				AddError(errors, UserImportField.Login, "LOGIN_DUPLICATE_IN_FILE", "Логин повторяется в файле.");
			if (!string.IsNullOrEmpty(login) && existing.Contains(login))
				AddError(errors, UserImportField.Login, "LOGIN_ALREADY_EXISTS", "Пользователь с таким логином уже существует.");
			var requestedRoles = item.Row.RoleIds?.Distinct().ToArray() ?? [];
			var roles = requestedRoles.Where(rolesById.ContainsKey).Select(x => rolesById[x]).ToList();
			// A row with no roles fails here, so every imported user needs at least one role that
			// resolves.
			if (requestedRoles.Length == 0 || roles.Count != requestedRoles.Length)
				AddError(errors, "roles", "ROLE_NOT_FOUND", "Одна или несколько ролей не найдены.");
			// A role that exists but belongs to another customer, or is not in the assignable set,
			// is reported separately from a missing one.
			if (roles.Any(x => x.CustomerId != customerId || !availableRoleIds.Contains(x.Id)))
				AddError(errors, "roles", "ROLE_NOT_ALLOWED", "Одна или несколько ролей недоступны подразделению.");
			// Only supplied passwords are checked against the policy; blank ones are generated at
			// confirm.
			var password = item.Fields.GetValueOrDefault(UserImportField.Password);
			if (!string.IsNullOrEmpty(password)
			    && !PasswordHelper.ValidatePasswordWithReport(password, passwordSecurity).IsValid)
				AddError(errors, UserImportField.Password, "PASSWORD_POLICY_VIOLATION",
					"Пароль не соответствует политике безопасности.");

			results.Add(new UserImportRowValidationDto
			{
				RowId = item.Row.RowId,
				SourceRowNumber = item.Row.SourceRowNumber,
				IsValid = errors.Count == 0,
				Fields = WithoutPassword(item.Fields),
				Organization = organization,
				Roles = roles.Select(Reference).ToList(),
				Errors = errors
			});
		}

		return new UserImportValidationResponse
		{
			Summary = new UserImportSummaryDto
			{
				Total = results.Count,
				Valid = results.Count(x => x.IsValid),
				Invalid = results.Count(x => !x.IsValid),
				CanImport = results.All(x => x.IsValid)
			},
			Rows = results
		};
	}

	/// <summary>
	/// Only rows without explicit RoleIds are resolved. The Role value and each Groups entry become
	/// role ids, and names that do not match get long.MinValue. For example, Groups "Admins;
	/// Users,," splits into "Admins" and "Users".
	/// </summary>
	private static void ResolveReferences(
		IEnumerable<(UserImportRowRequest Row, Dictionary<UserImportField, string> Fields)> rows,
		IReadOnlyDictionary<string, long> rolesByName)
	{
		foreach (var item in rows)
		{
			if (item.Row.RoleIds is { Count: > 0 })
			{
				continue;
			}
			item.Row.RoleIds = [];
			if (item.Fields.TryGetValue(UserImportField.Role, out var roleName) && roleName != null)
			{
				item.Row.RoleIds.Add(
					rolesByName.TryGetValue(roleName, out var roleId) ? roleId : long.MinValue);
			}
			if (item.Fields.TryGetValue(UserImportField.Groups, out var groupNames) && groupNames != null)
			{
				foreach (var groupName in groupNames.Split(
					         [',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
				{
					item.Row.RoleIds.Add(
						rolesByName.TryGetValue(groupName, out var groupId) ? groupId : long.MinValue);
				}
			}
		}
	}

	/// <summary>
	/// Ignored entries are skipped entirely. Active entries need an index in 0..columnCount-1, so
	/// with 5 headers index 5 is rejected. They also need a declared field, must map each column
	/// and each field at most once, and must cover FirstName, LastName and Email.
	/// </summary>
	private static void ValidateMapping(List<UserImportMappingDto> mapping, int columnCount)
	{
		if (mapping == null || mapping.Count == 0)
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Сопоставление колонок обязательно.");
		}

		var active = mapping.Where(x => !x.Ignore).ToArray();
		if (active.Any(x => x.SourceColumnIndex < 0 || x.SourceColumnIndex >= columnCount))
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Индекс сопоставленной колонки вне диапазона.");
		}
		if (active.Any(x => !x.TargetFieldCode.HasValue || !AllowedFields.Contains(x.TargetFieldCode.Value)))
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Указано неизвестное поле профиля.");
		}
		if (active.GroupBy(x => x.SourceColumnIndex).Any(x => x.Count() > 1)
		    || active.GroupBy(x => x.TargetFieldCode).Any(x => x.Count() > 1))
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Колонки и поля профиля должны сопоставляться однозначно.");
		}

		foreach (var required in new[] { UserImportField.FirstName, UserImportField.LastName, UserImportField.Email })
		{
			if (!active.Any(x => x.TargetFieldCode == required))
			{
				throw new ApiException(ApiStatusCode.BadRequest, $"Обязательное поле {FieldCode(required)} не сопоставлено.");
			}
		}
	}

	/// <summary>
	/// Produces one row per session row, with RowId built from the source number (for example
	/// "row-7"). A column index past the end of a short row yields a null value.
	/// </summary>
	private static List<UserImportRowRequest> MapSessionRows(
		UserImportSession session,
		IEnumerable<UserImportMappingDto> mapping)
	{
		var active = mapping.Where(x => !x.Ignore).ToArray();
		foreach (var column in active.Where(x =>
			         x.TargetFieldCode == UserImportField.Password))
		{
			session.MarkPasswordSourceColumn(column.SourceColumnIndex);
		}
		return session.Rows.Select(row => new UserImportRowRequest
		{
			RowId = $"row-{row.SourceRowNumber}",
			SourceRowNumber = row.SourceRowNumber,
			Fields = active
				.Where(x => !session.IsConfirmed
				            || x.TargetFieldCode != UserImportField.Password
				            || row.Values.ElementAtOrDefault(x.SourceColumnIndex) != null)
				.ToDictionary(x => x.TargetFieldCode!.Value,
					x => row.Values.ElementAtOrDefault(x.SourceColumnIndex))
		}).ToList();
	}

	/// <summary>
	/// Falls back to the user's own customer. The value must be in 1..int.MaxValue before the cast,
	/// so 3,000,000,000 is rejected as 400 instead of wrapping. An unknown customer is 400 and
	/// missing access is 403.
	/// </summary>
	private int ResolveCustomer(long? id, User currentUser)
	{
		var value = id ?? currentUser.CustomerId;
		if (value <= 0 || value > int.MaxValue)
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Не выбрано подразделение.");
		}

		var customerId = (int)value;
		if (_customersService.GetById(customerId) is null)
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Подразделение не найдено.");
		}
		if (!_scopeAccessService.HasAccess(currentUser, customerId))
		{
			throw new ApiException(ApiStatusCode.Forbidden, "Нет доступа к подразделению.");
		}
		return customerId;
	}

	private static bool IsImportAssignableRole(Role? role)
	{
		return role?.Type is RoleType.System or RoleType.Domain or RoleType.Custom;
	}

	/// <summary>
	/// Uses the customer's password policy when its settings exist, otherwise the default pack
	/// policy.
	/// </summary>
	private PasswordSecurity GetPasswordSecurity(int customerId)
	{
		return _customerSettingsService.Get(customerId)?.PasswordSecurity
		       ?? _customerSettingsService.GetDefaultPackSettings().PasswordSecurity;
	}

	/// <summary>
	/// The name is Title, or Company if Title is null. A customer that is not found yields a null
	/// name with the id kept.
	/// </summary>
	private UserImportReferenceDto CustomerReference(int id)
	{
		var customer = _customersService.GetById(id);
		return new UserImportReferenceDto { Id = id, Name = customer?.Title ?? customer?.Company };
	}

	/// <summary>
	/// A request without settings passes. When settings are sent, the encoding comparison ignores
	/// case and the other three values must match exactly.
	/// </summary>
	private static void ValidateSettings(
		UserImportSettingsDto? actual,
		UserImportSettingsDto expected)
	{
		if (actual == null)
		{
			return;
		}

		if (!string.Equals(actual.Encoding, expected.Encoding, StringComparison.OrdinalIgnoreCase)
		    || actual.ColumnSeparator != expected.ColumnSeparator
		    || actual.TextQualifier != expected.TextQualifier
		    || actual.FirstRowContainsHeaders != expected.FirstRowContainsHeaders)
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Настройки CSV не совпадают с сессией импорта.");
		}
	}

	private static bool IsFileMode(UserImportRowsRequest request)
	{
		return request.Mode == UserImportMode.File;
	}

	/// <summary>
	/// Used only in the request fingerprint. Any undeclared value maps to the empty string.
	/// </summary>
	private static string SeparatorCode(UserImportColumnSeparator separator) => separator switch
	{
		UserImportColumnSeparator.Comma => "comma",
		UserImportColumnSeparator.Semicolon => "semicolon",
		UserImportColumnSeparator.Colon => "colon",
		UserImportColumnSeparator.Tab => "tab",
		UserImportColumnSeparator.Space => "space",
		_ => string.Empty
	};

	private static string QualifierCode(UserImportTextQualifier qualifier) => qualifier switch
	{
		UserImportTextQualifier.DoubleQuote => "doubleQuote",
		UserImportTextQualifier.SingleQuote => "singleQuote",
		_ => string.Empty
	};

	private static ApiException SessionError(ApiStatusCode status, int code, string machineMessage)
	{
		return new ApiException(status, code, machineMessage);
	}

	private static UserImportReferenceDto Reference(Role role)
	{
		return new UserImportReferenceDto { Id = role.Id, Name = role.Name, CustomerId = role.CustomerId };
	}
	/// <summary>
	/// An exact field code (trimmed, case-insensitive) is tried first, then a fixed synonym list in
	/// lowercase. For example, " Почта " maps to Email; anything else gives null.
	/// </summary>
	private static UserImportField? SuggestField(string header) =>
		SystemFieldsByCode.TryGetValue(header.Trim(), out var field)
			? field
			: header.Trim().ToLowerInvariant() switch
			{
				"имя" or "first_name" => UserImportField.FirstName,
				"фамилия" or "surname" or "last_name" => UserImportField.LastName,
				"отчество" => UserImportField.AdditionalName,
				"e-mail" or "почта" => UserImportField.Email,
				"логин" => UserImportField.Login,
				"пароль" => UserImportField.Password,
				"роль" => UserImportField.Role,
				"группа" or "группы" or "group" => UserImportField.Groups,
				"должность" => UserImportField.Position,
				_ => null
			};
	private static Dictionary<UserImportField, string> NormalizeFields(
		IDictionary<UserImportField, string?> fields)
	{
		var normalized = (fields ?? new Dictionary<UserImportField, string?>())
			.ToDictionary(x => x.Key,
				x => string.IsNullOrWhiteSpace(x.Value) ? null : x.Value.Trim());
		foreach (var identityField in new[] { UserImportField.Email, UserImportField.Login })
		{
			if (normalized.TryGetValue(identityField, out var value) && value != null)
			{
				normalized[identityField] = value.ToLowerInvariant();
			}
		}
		return normalized;
	}

	/// <summary>
	/// Ключ идемпотентного подтверждения. Изменение строк, полей, ролей или пароля меняет ключ;
	/// пароль входит в ключ только в виде необратимого отпечатка.
	/// </summary>
	private static string CreateConfirmFingerprint(
		UserImportMode mode,
		int customerId,
		IEnumerable<UserImportRowRequest> rows,
		IReadOnlyDictionary<string, UserImportPasswordFingerprint> passwords)
	{
		// BinaryWriter length-prefixes strings, so field boundaries stay unambiguous: "ab"+"c" and
		// "a"+"bc" hash differently. The stream is left open so it can be read after writing.
		using var stream = new MemoryStream();
		using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
		writer.Write(customerId);
		writer.Write((int)mode);
		// Rows are sorted by source number, with rows lacking one placed last, then by RowId. The
		// same rows sent in a different order give the same key.
		var orderedRows = rows.OrderBy(x => x.SourceRowNumber ?? int.MaxValue).ThenBy(x => x.RowId, StringComparer.Ordinal).ToArray();
		writer.Write(orderedRows.Length);
		foreach (var row in orderedRows)
		{
			writer.Write(row.RowId ?? string.Empty);
			writer.Write(row.SourceRowNumber.HasValue);
			if (row.SourceRowNumber.HasValue)
			{
				writer.Write(row.SourceRowNumber.Value);
			}
			// Password values are left out and only the separate fingerprint enters the key.
			// Fields use their normalized values, so a change only in email case or surrounding
			// spaces does not change the key.
			var fields = NormalizeFields(row.Fields)
				.Where(x => x.Key != UserImportField.Password)
				.OrderBy(x => FieldCode(x.Key), StringComparer.OrdinalIgnoreCase)
				.ToArray();
			writer.Write(fields.Length);
			foreach (var field in fields)
			{
				writer.Write(FieldCode(field.Key).ToLowerInvariant());
				writer.Write(field.Value ?? string.Empty);
			}
			// The indexer requires a fingerprint for every row. PreparePasswords and
			// ResolveDurableRetry each produce one per row.
			var password = passwords[row.RowId];
			writer.Write((int)password.State);
			writer.Write(password.Hash is not null);
			if (password.Hash is not null)
			{
				writer.Write(password.Hash.Length);
				writer.Write(password.Hash);
			}
			// Role ids are deduplicated and sorted, so [3, 1, 3] and [1, 3] hash the same.
			var roleIds = (row.RoleIds ?? []).Distinct().OrderBy(x => x).ToArray();
			writer.Write(roleIds.Length);
			foreach (var roleId in roleIds)
			{
				writer.Write(roleId);
			}
		}
		return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
	}

	/// <summary>
	/// Covers the shape of a request that may carry no rows: mode, customer, settings, mapping
	/// sorted by index and field code, and the row count. Row contents are not part of it.
	/// </summary>
	private static string CreateRequestFingerprint(UserImportRowsRequest request)
	{
		using var stream = new MemoryStream();
		using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
		writer.Write((int)request.Mode);
		writer.Write(request.CustomerId.HasValue);
		if (request.CustomerId.HasValue)
		{
			writer.Write(request.CustomerId.Value);
		}
		var settings = request.Settings;
		writer.Write(settings is not null);
		if (settings is not null)
		{
			writer.Write(settings.Encoding ?? string.Empty);
			writer.Write(SeparatorCode(settings.ColumnSeparator));
			writer.Write(QualifierCode(settings.TextQualifier));
			writer.Write(settings.FirstRowContainsHeaders);
		}
		var mapping = request.Mapping ?? [];
		writer.Write(mapping.Count);
		foreach (var item in mapping.OrderBy(x => x.SourceColumnIndex)
				.ThenBy(x => x.TargetFieldCode.HasValue ? FieldCode(x.TargetFieldCode.Value) : string.Empty, StringComparer.OrdinalIgnoreCase))
		{
			writer.Write(item.SourceColumnIndex);
			writer.Write(item.TargetFieldCode.HasValue
				? FieldCode(item.TargetFieldCode.Value).ToLowerInvariant()
				: string.Empty);
			writer.Write(item.Ignore);
		}
		writer.Write(request.Rows?.Count ?? 0);
		return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
	}

	/// <summary>
	/// Cleared and Unchanged fingerprints carry no hash. A non-blank password becomes the 32-byte
	/// SHA-256 of its trimmed UTF-8 bytes.
	/// </summary>
	private static UserImportPasswordFingerprint PasswordFingerprint(
		UserImportPasswordState state,
		string? password)
	{
		// Пробелы вокруг значения нормализуются, но сам пароль ни в ответе, ни в JSON не раскрывается.
		var normalized = string.IsNullOrWhiteSpace(password) ? null : password.Trim();
		return new UserImportPasswordFingerprint(
			state,
			normalized is null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
	}

	/// <summary>
	/// Applied to every row echoed back to the client, so password values never appear in
	/// validation or confirm responses.
	/// </summary>
	private static Dictionary<UserImportField, string> WithoutPassword(IDictionary<UserImportField, string> fields)
	{
		return fields.Where(x => x.Key != UserImportField.Password).ToDictionary(x => x.Key, x => x.Value);
	}

	/// <summary>
	/// Copies the field dictionary and role list, so later mutation leaves the request untouched.
	/// Null Fields becomes empty and null RoleIds becomes an empty list.
	/// </summary>
	private static UserImportRowRequest CloneRow(UserImportRowRequest row)
	{
		return new UserImportRowRequest
		{
			RowId = row.RowId,
			SourceRowNumber = row.SourceRowNumber,
			Fields = new Dictionary<UserImportField, string?>(row.Fields ?? []),
			RoleIds = row.RoleIds?.ToList() ?? []
		};
	}

	/// <summary>
	/// Because NormalizeFields turns blanks into null, a whitespace-only value counts as missing.
	/// </summary>
	private static void Required(IReadOnlyDictionary<UserImportField, string> fields, UserImportField field, string message, ICollection<UserImportFieldErrorDto> errors)
	{
		if (string.IsNullOrEmpty(fields.GetValueOrDefault(field)))
		{
			AddError(errors, field, "REQUIRED_FIELD", message);
		}
	}

	private static void AddError(ICollection<UserImportFieldErrorDto> errors, UserImportField field, string code, string message)
	{
		AddError(errors, FieldCode(field), code, message);
	}

	private static void AddError(
		ICollection<UserImportFieldErrorDto> errors,
		string field,
		string code,
		string message)
	{
		errors.Add(new UserImportFieldErrorDto
		{
			Field = field,
			Code = code,
			Message = message
		});
	}

	/// <summary>
	/// Reflects on each call. Single throws unless the member exists and carries exactly one
	/// EnumMember attribute.
	/// </summary>
	private static string FieldCode(UserImportField field)
	{
		return typeof(UserImportField)
			.GetMember(field.ToString())
			.Single()
			.GetCustomAttributes(typeof(EnumMemberAttribute), false)
			.Cast<EnumMemberAttribute>()
			.Single().Value!;
	}

	/// <summary>
	/// Output of PrepareRows. Session is null for manual imports without ImportId, and Passwords
	/// holds one entry per row keyed by RowId.
	/// </summary>
	private sealed record PreparedImport(
		UserImportSession? Session,
		int CustomerId,
		List<UserImportRowRequest> Rows,
		IReadOnlyDictionary<string, UserImportPasswordFingerprint> Passwords);

	/// <summary>
	/// Every row, including valid ones, is reported with Failed status because nothing is created.
	/// For example, 3 rows with 1 invalid give TotalCount 3, CreatedCount 0, FailedCount 1 and
	/// three Failed results.
	/// </summary>
	private static UserImportConfirmResponse ToFailedConfirm(UserImportValidationResponse validation)
	{
		return new UserImportConfirmResponse
		{
			TotalCount = validation.Summary.Total,
			CreatedCount = 0,
			FailedCount = validation.Summary.Invalid,
			Status = UserImportStatus.Failed,
			Results = validation.Rows.Select(x => new UserImportConfirmRowResultDto
			{
				RowId = x.RowId,
				SourceRowNumber = x.SourceRowNumber,
				Status = UserImportRowStatus.Failed,
				Fields = x.Fields,
				Organization = x.Organization,
				Roles = x.Roles,
				Errors = x.Errors
			}).ToList()
		};
	}
}
