/*
 * Sends a PUT request to an external document server's reopenSession endpoint for every document
 * affected by a change to documents or folders. RefreshSessions loads settings through
 * LoadSettings on each call, turns the ids into documents with LoadDocuments, and fetches those
 * documents' links for the lifetimes in ExternalLinkLifeTimes. It then builds one key per distinct
 * link uid and version and passes each key to CallDocumentServer. That method blocks on each HTTP
 * call and retries 5xx statuses and transient exceptions up to MaxAttempts. The token goes in a
 * request header or a query parameter, depending on the configured auth mode.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using StorageContracts = Storage.Server.Contracts;

namespace Storage.Server.Services.Impl.Documents;

public sealed class DocumentSessionService : IDocumentSessionService
{
	private const string ReopenEnabledKey = "files.docservice.reopen.enabled";
	private const string ReopenUrlKey = "files.docservice.reopen.url";
	private const string ReopenAuthModeKey = "files.docservice.reopen.auth";
	private const string ReopenHeaderKey = "files.docservice.reopen.header";
	private const string ReopenPrefixKey = "files.docservice.reopen.prefix";
	private const string ReopenQueryKey = "files.docservice.reopen.query";
	private const string ReopenTokenKey = "files.docservice.reopen.token";
	private const string ReopenTimeoutKey = "files.docservice.reopen.timeoutMs";
	private const string ReopenRetryKey = "files.docservice.reopen.retry";
	/// <summary>
	/// Passed to GetLinks as the lifetime filter, so only links with one of these lifetime types
	/// can trigger a reopen call.
	/// </summary>
	private static readonly List<StorageContracts.Entities.LinkLifeTimeType> ExternalLinkLifeTimes = new()
	{
		StorageContracts.Entities.LinkLifeTimeType.None,
		StorageContracts.Entities.LinkLifeTimeType.Day,
		StorageContracts.Entities.LinkLifeTimeType.Week,
		StorageContracts.Entities.LinkLifeTimeType.Month,
		StorageContracts.Entities.LinkLifeTimeType.Year,
		StorageContracts.Entities.LinkLifeTimeType.Unlimited,
		StorageContracts.Entities.LinkLifeTimeType.ThreeYears,
		StorageContracts.Entities.LinkLifeTimeType.FiveYears,
		StorageContracts.Entities.LinkLifeTimeType.TenYears,
		StorageContracts.Entities.LinkLifeTimeType.Hour,
		StorageContracts.Entities.LinkLifeTimeType.ThirtyDays,
		StorageContracts.Entities.LinkLifeTimeType.SixMonths,
	};
	private readonly IMessageSettingsService _messageSettingsService;
	private readonly ILinkItemRepository _linkItemRepository;
	private readonly IDocumentRepository _documentRepository;
	private readonly ILogger<DocumentSessionService> _logger;

	public DocumentSessionService(
		IMessageSettingsService messageSettingsService,
		ILinkItemRepository linkItemRepository,
		IDocumentRepository documentRepository,
		ILogger<DocumentSessionService> logger)
	{
		_messageSettingsService = messageSettingsService;
		_linkItemRepository = linkItemRepository;
		_documentRepository = documentRepository;
		_logger = logger;
	}

	/// <summary>
	/// Returns without doing anything in each of these cases: an entity type other than Document or
	/// Folder, a null or empty id list, reopen disabled, a blank base URL or token, or no documents
	/// or links found. Settings are read before any repository call.
	/// </summary>
	public void RefreshSessions(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
	{
		if (entityType != EntityTypes.Document && entityType != EntityTypes.Folder)
		{
			return;
		}

		if (entityIds is not { Count: > 0 })
		{
			return;
		}

		var settings = LoadSettings();
		if (!settings.Enabled)
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(settings.BaseUrl))
		{
			_logger.LogWarning("Document session reopen is enabled but base URL is not configured.");
			return;
		}

		if (string.IsNullOrWhiteSpace(settings.Token))
		{
			_logger.LogWarning("Document session reopen is enabled but JWT token is not configured.");
			return;
		}

		// Drops non-positive ids and duplicates, so [0, 5, 5, -1] becomes [5].
		var ids = entityIds.Where(x => x > 0).Distinct().ToList();
		if (!ids.FastAny())
		{
			return;
		}

		var documents = LoadDocuments(entityType, ids);
		if (!documents.FastAny())
		{
			return;
		}

		var documentIds = documents.Keys.ToList();
		var links = _linkItemRepository.GetLinks(documentIds, EntityTypes.Document, null, ExternalLinkLifeTimes);
		if (!links.FastAny())
		{
			return;
		}

		var refreshedKeys = new HashSet<string>(StringComparer.Ordinal);
		foreach (var link in links)
		{
			if (!documents.TryGetValue(link.EntityId, out var document))
			{
				continue;
			}

			// A link with no positive version falls back to the document's FileId: Version 0 with
			// FileId 42 gives 42. If both are non-positive, or the uid is blank, the link is
			// skipped.
			var version = link.Version > 0 ? link.Version : document.FileId;
			if (version <= 0 || string.IsNullOrWhiteSpace(link.Uid))
			{
				continue;
			}

			var fileKey = LinkItem.GetVersion(link.Uid, version);
			// Links that share a uid and a resolved version give the same key, so the server is
			// called only once for that key.
			if (!refreshedKeys.Add(fileKey))
			{
				continue;
			}

			CallDocumentServer(fileKey, settings);
		}
	}

	/// <summary>
	/// Document ids are loaded in one batch call, while folder ids are loaded with one GetShort
	/// call per folder. Results are keyed by document id, so a document returned twice is stored
	/// once and the later copy wins.
	/// </summary>
	private Dictionary<long, DocumentInfo> LoadDocuments(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
	{
		var result = new Dictionary<long, DocumentInfo>();
		if (entityType == EntityTypes.Document)
		{
			var docs = _documentRepository.GetShort(entityIds.ToList());
			if (!docs.FastAny())
			{
				return result;
			}

			foreach (var doc in docs)
			{
				result[doc.Id] = doc;
			}

			return result;
		}

		foreach (var id in entityIds)
		{
			var docs = _documentRepository.GetShort(id);
			if (!docs.FastAny())
			{
				continue;
			}

			foreach (var doc in docs)
			{
				result[doc.Id] = doc;
			}
		}

		return result;
	}

	/// <summary>
	/// Makes up to MaxAttempts tries with one client shared by all tries for this key. A 404 or any
	/// success status ends the loop as success. A 5xx status is retried until the last attempt, and
	/// any other status ends at once with an error log. With MaxAttempts 2, two 503 responses give
	/// one warning and then one error.
	/// </summary>
	private void CallDocumentServer(string fileKey, DocumentSessionSettings settings)
	{
		var requestUri = BuildRequestUri(fileKey, settings);
		if (string.IsNullOrEmpty(requestUri))
		{
			return;
		}

		using var client = CreateClient(settings);
		for (var attempt = 1; attempt <= settings.MaxAttempts; attempt++)
		{
			// A new request message is built on each attempt because an HttpRequestMessage cannot
			// be sent twice.
			using var request = CreateRequest(requestUri, settings);
			// Exceptions that IsTransient accepts are retried while attempts remain. Other
			// exceptions, and the one on the last attempt, are logged and end the loop without
			// being rethrown.
			try
			{
				// Blocks the calling thread until the response arrives or the client timeout
				// expires.
				using var response = client.SendAsync(request).GetAwaiter().GetResult();
				var statusCode = (int)response.StatusCode;
				if (statusCode == (int)HttpStatusCode.NotFound)
				{
					_logger.LogInformation("Document session reopen for key {FileKey} responded with 404 (treated as success)", fileKey);
					return;
				}

				if (response.IsSuccessStatusCode)
				{
					_logger.LogInformation("Document session reopen for key {FileKey} succeeded with status {StatusCode}", fileKey, statusCode);
					return;
				}

				if (statusCode >= 500 && attempt < settings.MaxAttempts)
				{
					_logger.LogWarning("Temporary failure reopening document session for key {FileKey}. Status {StatusCode}, attempt {Attempt}/{MaxAttempts}", fileKey, statusCode, attempt, settings.MaxAttempts);
					continue;
				}

				_logger.LogError("Failed to reopen document session for key {FileKey}. Status {StatusCode}, attempt {Attempt}/{MaxAttempts}", fileKey, statusCode, attempt, settings.MaxAttempts);
				return;
			}
			catch (Exception ex) when (IsTransient(ex) && attempt < settings.MaxAttempts)
			{
				_logger.LogWarning(ex, "Transient error reopening document session for key {FileKey}. Attempt {Attempt}/{MaxAttempts}", fileKey, attempt, settings.MaxAttempts);
				continue;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to reopen document session for key {FileKey}. Attempt {Attempt}/{MaxAttempts}", fileKey, attempt, settings.MaxAttempts);
				return;
			}
		}
	}

	/// <summary>
	/// A client timeout surfaces as TaskCanceledException, so timeouts are retried like network
	/// errors.
	/// </summary>
	private static bool IsTransient(Exception ex) => ex is HttpRequestException or TaskCanceledException;

	private static HttpClient CreateClient(DocumentSessionSettings settings)
	{
		return new HttpClient
		{
			Timeout = settings.Timeout,
		};
	}

	/// <summary>
	/// In header mode the value is the prefix plus the token, so "Bearer " and "abc" give "Bearer
	/// abc". The header is added without format validation, and skipped when the header name is
	/// blank. In query mode the token is put in the URI instead.
	/// </summary>
	private static HttpRequestMessage CreateRequest(string requestUri, DocumentSessionSettings settings)
	{
		var request = new HttpRequestMessage(HttpMethod.Put, requestUri);
		if (settings.AuthMode == DocumentSessionAuthMode.Header)
		{
			var headerValue = (settings.HeaderPrefix ?? string.Empty) + settings.Token;
			if (!string.IsNullOrWhiteSpace(settings.HeaderName) && !string.IsNullOrWhiteSpace(headerValue))
			{
				request.Headers.TryAddWithoutValidation(settings.HeaderName!, headerValue);
			}
		}

		return request;
	}

	private static string? BuildRequestUri(string fileKey, DocumentSessionSettings settings)
	{
		if (string.IsNullOrEmpty(settings.BaseUrl))
		{
			return null;
		}

		var builder = new StringBuilder();
		builder.Append(settings.BaseUrl.TrimEnd('/'));
		builder.Append("/reopenSession?key=");
		builder.Append(Uri.EscapeDataString(fileKey));
		if (settings.AuthMode == DocumentSessionAuthMode.Query)
		{
			var parameter = string.IsNullOrWhiteSpace(settings.QueryParameter) ? "token" : settings.QueryParameter!;
			builder.Append('&');
			builder.Append(Uri.EscapeDataString(parameter));
			builder.Append('=');
			builder.Append(Uri.EscapeDataString(settings.Token));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Builds a fresh settings snapshot from stored values and falls back to defaults for missing
	/// or invalid ones. Reopen is enabled only when the stored value parses as true.
	/// </summary>
	private DocumentSessionSettings LoadSettings()
	{
		var enabled = bool.TryParse(
			_messageSettingsService.GetDefault(ReopenEnabledKey, "false"),
			out var parsed) && parsed;

		var baseUrl = _messageSettingsService.GetDefault(ReopenUrlKey, string.Empty);
		// A blank reopen URL falls back to the general document server URL setting.
		if (string.IsNullOrWhiteSpace(baseUrl))
		{
			baseUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);
		}

		var modeRaw = _messageSettingsService.GetDefault(ReopenAuthModeKey, "header");
		// Only "query", matched case-insensitively, selects query mode; any other value selects
		// header mode.
		var authMode = string.Equals(modeRaw, "query", StringComparison.OrdinalIgnoreCase)
			? DocumentSessionAuthMode.Query
			: DocumentSessionAuthMode.Header;

		var headerName = _messageSettingsService.GetDefault(ReopenHeaderKey, "Authorization");
		var headerPrefix = _messageSettingsService.GetDefault(ReopenPrefixKey, "Bearer ");
		var queryParameter = _messageSettingsService.GetDefault(ReopenQueryKey, "token");
		var token = _messageSettingsService.GetDefault(ReopenTokenKey, string.Empty);
		// A timeout that does not parse, or is zero or negative, becomes 5000 ms.
		if (!int.TryParse(_messageSettingsService.GetDefault(ReopenTimeoutKey, "5000"), out var timeoutMs) || timeoutMs <= 0)
		{
			timeoutMs = 5000;
		}

		// The stored value counts retries, not attempts: "2" gives 3 attempts, "0" gives 1, and an
		// invalid or negative value gives 2 attempts.
		if (!int.TryParse(_messageSettingsService.GetDefault(ReopenRetryKey, "1"), out var retries) || retries < 0)
		{
			retries = 1;
		}

		return new DocumentSessionSettings(
			enabled,
			baseUrl,
			authMode,
			headerName,
			headerPrefix,
			queryParameter,
			token,
			TimeSpan.FromMilliseconds(timeoutMs),
			Math.Max(1, retries + 1));
	}
}

/// <summary>
/// Immutable set of values that LoadSettings resolves and that the request-building and sending
/// methods read.
/// </summary>
internal sealed class DocumentSessionSettings
{
	public DocumentSessionSettings(
		bool enabled,
		string baseUrl,
		DocumentSessionAuthMode authMode,
		string? headerName,
		string? headerPrefix,
		string? queryParameter,
		string token,
		TimeSpan timeout,
		int maxAttempts)
	{
		Enabled = enabled;
		BaseUrl = baseUrl;
		AuthMode = authMode;
		HeaderName = headerName;
		HeaderPrefix = headerPrefix;
		QueryParameter = queryParameter;
		Token = token;
		Timeout = timeout;
		MaxAttempts = maxAttempts;
	}

	public bool Enabled { get; }

	public string BaseUrl { get; }

	public DocumentSessionAuthMode AuthMode { get; }

	public string? HeaderName { get; }

	public string? HeaderPrefix { get; }

	public string? QueryParameter { get; }

	public string Token { get; }

	public TimeSpan Timeout { get; }

	public int MaxAttempts { get; }
}
