/*
 * Asks an external document server to reopen editing sessions for documents reachable through
 * stored links. RefreshSessions filters the entity type and ids and reads settings through
 * LoadSettings. It then resolves documents with LoadDocuments, fetches their links and builds one
 * file key per link. Each distinct key goes once to CallDocumentServer, which sends an HTTP PUT to
 * "/reopenSession" with bounded retries. Depending on settings, the token travels in a request
 * header or a query parameter. The whole flow is synchronous, and errors raised while sending are
 * logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Обеспечивает обновление активных сессий атрибуции (соавторства) в DocService.
    /// </summary>
    public sealed class DocumentSessionService : IDocumentSessionService
    {
        /// <summary>
        /// Setting keys read by LoadSettings; each lookup supplies a default, so a missing key
        /// yields the default given there.
        /// </summary>
        private const string ReopenEnabledKey = "files.docservice.reopen.enabled";
        private const string ReopenUrlKey = "files.docservice.reopen.url";
        private const string ReopenAuthModeKey = "files.docservice.reopen.auth";
        private const string ReopenHeaderKey = "files.docservice.reopen.header";
        private const string ReopenPrefixKey = "files.docservice.reopen.prefix";
        private const string ReopenQueryKey = "files.docservice.reopen.query";
        private const string ReopenTokenKey = "files.docservice.reopen.token";
        private const string ReopenTimeoutKey = "files.docservice.reopen.timeoutMs";
        private const string ReopenRetryKey = "files.docservice.reopen.retry";
        
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly ILogger<DocumentSessionService> _logger;

        /// <summary>
        /// Lifetime filter passed to GetLinks; links with any other lifetime are ignored, so no
        /// session is reopened for them.
        /// </summary>
        private static readonly List<LinkLifeTimeType> ExternalLinkLifeTimes = new List<LinkLifeTimeType>
        {
            LinkLifeTimeType.Permanent,
            LinkLifeTimeType.ExclusivePermanent,
            LinkLifeTimeType.Week,
            LinkLifeTimeType.Month,
            LinkLifeTimeType.HalfYear,
            LinkLifeTimeType.Year,
            LinkLifeTimeType.TwoYears,
            LinkLifeTimeType.KonturSyncActiveAppeal,
            LinkLifeTimeType.QueueList,
            LinkLifeTimeType.GpvSyncNumber,
            LinkLifeTimeType.GpvSyncContent,
            LinkLifeTimeType.DocumentServer
        };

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
        /// Returns silently on unusable input or disabled configuration; only a blank URL or blank
        /// token logs a warning.
        /// </summary>
        public void RefreshSessions(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
        {
            // Only these two types are handled; LoadDocuments treats any id that is not a Document
            // id as a DocService id.
            if (entityType != EntityTypes.Document && entityType != EntityTypes.DocService)
            {
                return;
            }

            if (entityIds == null || entityIds.Count == 0)
            {
                return;
            }

            // Settings are reread on every call, so configuration changes apply to the next
            // refresh.
            var settings = LoadSettings();
            if (!settings.Enabled)
            {
                return;
            }

            // LoadSettings already falls back to the general document server URL, so this triggers
            // only when that fallback is blank too.
            if (string.IsNullOrWhiteSpace(settings.BaseUrl))
            {
                _logger.LogWarning("Document session reopen is enabled but base URL is not configured.");
                return;
            }

            // Required in both auth modes; it also keeps a null token from reaching
            // Uri.EscapeDataString in BuildRequestUri, which throws on null.
            if (string.IsNullOrWhiteSpace(settings.Token))
            {
                _logger.LogWarning("Document session reopen is enabled but JWT token is not configured.");
                return;
            }

            // Non-positive ids are dropped and duplicates removed, e.g. {5, 0, 5, -2} becomes {5}.
            var normalizedIds = entityIds.Where(x => x > 0).Distinct().ToList();
            if (!normalizedIds.FastAny())
            {
                return;
            }

            var documents = LoadDocuments(entityType, normalizedIds);
            if (!documents.FastAny())
            {
                return;
            }

            // Keys are document ids even for DocService input, because LoadDocuments keys by
            // document.Id; links are therefore queried as Document entities.
            var documentIds = documents.Keys.ToList();
            var links = _linkItemRepository.GetLinks(documentIds, EntityTypes.Document, lifeTimes: ExternalLinkLifeTimes);
            if (!links.FastAny())
            {
                return;
            }

            // Ensures the server is called once per key even when several links share a uid and
            // version; ordinal comparison makes keys case-sensitive.
            var processedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var link in links)
            {
                // Skips links whose EntityId is not among the loaded documents.
                if (!documents.TryGetValue(link.EntityId, out var document))
                {
                    continue;
                }

                // A link without its own version falls back to the document's FileId, e.g. Version
                // 0 and FileId 42 gives 42. If both are non-positive, or the uid is blank, the
                // link is skipped.
                var version = link.Version > 0 ? link.Version : document.FileId;
                if (version <= 0 || string.IsNullOrWhiteSpace(link.Uid))
                {
                    continue;
                }

                // The key sent to the server and the deduplication key are the same value.
                var fileKey = LinkItem.GetVersion(link.Uid, version);
                if (processedKeys.Add(fileKey))
                {
                    CallDocumentServer(fileKey, settings);
                }
            }
        }

        /// <summary>
        /// Maps document id to document. For Document, all ids go to GetShort in one call. For
        /// DocService, each id is queried separately and every returned document is merged. A
        /// document id seen twice keeps the last entry.
        /// </summary>
        private Dictionary<long, DocumentInfo> LoadDocuments(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
        {
            var result = new Dictionary<long, DocumentInfo>();

            if (entityType == EntityTypes.Document)
            {
                var documents = _documentRepository.GetShort(entityIds.ToList());
                if (!documents.FastAny())
                {
                    return result;
                }

                foreach (var document in documents)
                {
                    result[document.Id] = document;
                }

                return result;
            }

            foreach (var docServiceId in entityIds)
            {
                var documents = _documentRepository.GetShort(docServiceId);
                if (documents.FastAny())
                {
                    foreach (var document in documents)
                    {
                        result[document.Id] = document;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sends at most MaxAttempts PUTs. A 404 or success status stops the loop. A 5xx status or
        /// a transient exception retries while attempts remain. Any other status or exception, or a
        /// failure on the last attempt, logs an error and stops. Example with MaxAttempts 2: a 503
        /// then another 503 gives one warning and one error.
        /// </summary>
        private void CallDocumentServer(string fileKey, DocumentSessionSettings settings)
        {
            var requestUri = BuildRequestUri(fileKey, settings);
            if (string.IsNullOrEmpty(requestUri))
            {
                return;
            }

            // One client serves all attempts for this key and is disposed when the method returns;
            // its timeout bounds each send.
            using var client = CreateClient(settings);

            for (var attempt = 1; attempt <= settings.MaxAttempts; attempt++)
            {
                // A fresh request is built per attempt because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                using var request = CreateRequest(requestUri, settings);
                try
                {
                    // Blocks on the async send, since this whole path is synchronous.
                    using var response = client.SendAsync(request).GetAwaiter().GetResult();
                    var statusCode = (int)response.StatusCode;

                    // A 404 ends the loop without retrying and is logged at information level,
                    // like a success.
                    if (statusCode == 404)
                    {
                        _logger.LogInformation("Document session reopen for key {FileKey} responded with 404 (treated as success)", fileKey);
                        break;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("Document session reopen for key {FileKey} succeeded with status {StatusCode}", fileKey, statusCode);
                        break;
                    }

                    // Only 5xx statuses are retried; other non-success codes fail at once.
                    if (statusCode >= 500 && attempt < settings.MaxAttempts)
                    {
                        _logger.LogWarning("Temporary failure reopening document session for key {FileKey}. Status {StatusCode}, attempt {Attempt}/{MaxAttempts}", fileKey, statusCode, attempt, settings.MaxAttempts);
                        continue;
                    }

                    _logger.LogError("Failed to reopen document session for key {FileKey}. Status {StatusCode}, attempt {Attempt}/{MaxAttempts}", fileKey, statusCode, attempt, settings.MaxAttempts);
                    break;
                }
                catch (Exception ex) when (IsTransient(ex) && attempt < settings.MaxAttempts)
                {
                    // The filter above routes only transient errors with attempts left here; on
                    // the final attempt they fall through to the general catch.
                    _logger.LogWarning(ex, "Transient error reopening document session for key {FileKey}. Attempt {Attempt}/{MaxAttempts}", fileKey, attempt, settings.MaxAttempts);
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to reopen document session for key {FileKey}. Attempt {Attempt}/{MaxAttempts}", fileKey, attempt, settings.MaxAttempts);
                    break;
                }
            }
        }

        /// <summary>
        /// An HttpClient timeout surfaces as TaskCanceledException, so timeouts count as transient
        /// along with request failures.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            return ex is HttpRequestException || ex is TaskCanceledException;
        }

        private static HttpClient CreateClient(DocumentSessionSettings settings)
        {
            return new HttpClient
            {
                Timeout = settings.Timeout
            };
        }

        /// <summary>
        /// In Query mode no header is added, because BuildRequestUri has already put the token in
        /// the URI.
        /// </summary>
        private static HttpRequestMessage CreateRequest(string requestUri, DocumentSessionSettings settings)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, requestUri);

            if (settings.AuthMode == DocumentSessionAuthMode.Header)
            {
                // With the default prefix, token abc gives "Bearer abc". TryAddWithoutValidation
                // skips header format checks, so a configured custom header name or value is
                // accepted as is.
                var authenticationValue = (settings.HeaderPrefix ?? string.Empty) + settings.Token;
                if (!string.IsNullOrWhiteSpace(settings.HeaderName) && !string.IsNullOrWhiteSpace(authenticationValue))
                {
                    request.Headers.TryAddWithoutValidation(settings.HeaderName, authenticationValue);
                }
            }

            return request;
        }

        /// <summary>
        /// Trailing slashes are trimmed so that a base URL ending in "/ds/" becomes
        /// ".../ds/reopenSession?key=..." without a double slash. Query mode appends
        /// "&amp;token=..." or the configured parameter name.
        /// </summary>
        private static string BuildRequestUri(string fileKey, DocumentSessionSettings settings)
        {
            if (string.IsNullOrEmpty(settings.BaseUrl))
            {
                return null;
            }

            var builder = new StringBuilder();
            builder.Append(settings.BaseUrl.TrimEnd('/'))
                .Append("/reopenSession?key=")
                .Append(Uri.EscapeDataString(fileKey));

            if (settings.AuthMode == DocumentSessionAuthMode.Query)
            {
                // A blank parameter name falls back to "token".
                var parameter = string.IsNullOrWhiteSpace(settings.QueryParameter) ? "token" : settings.QueryParameter;
                builder.Append('&')
                    .Append(Uri.EscapeDataString(parameter))
                    .Append('=')
                    .Append(Uri.EscapeDataString(settings.Token));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses leniently. An unparsable enabled flag means false. A missing or non-positive
        /// timeout becomes 5000 ms. A missing or negative retry count becomes 1.
        /// </summary>
        private DocumentSessionSettings LoadSettings()
        {
            bool.TryParse(_messageSettingsService.GetDefault(ReopenEnabledKey, "false"), out var enabled);
            var url = _messageSettingsService.GetDefault(ReopenUrlKey, string.Empty);
            if (string.IsNullOrWhiteSpace(url))
            {
                url = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl,
                    MessageKeys.DocumentServerUrlDefault);
            }
            var mode = _messageSettingsService.GetDefault(ReopenAuthModeKey, "header");
            // Any value other than "query", compared case-insensitively, selects header mode.
            var authMode = string.Equals(mode, "query", StringComparison.OrdinalIgnoreCase)
                ? DocumentSessionAuthMode.Query
                : DocumentSessionAuthMode.Header;

            var headerName = _messageSettingsService.GetDefault(ReopenHeaderKey, "Authorization");
            var headerPrefix = _messageSettingsService.GetDefault(ReopenPrefixKey, "Bearer ");
            var queryParameter = _messageSettingsService.GetDefault(ReopenQueryKey, "token");
            var token = _messageSettingsService.GetDefault(ReopenTokenKey, string.Empty);

            if (!int.TryParse(_messageSettingsService.GetDefault(ReopenTimeoutKey, "5000"), out var timeoutMs) || timeoutMs <= 0)
            {
                timeoutMs = 5000;
            }

            if (!int.TryParse(_messageSettingsService.GetDefault(ReopenRetryKey, "1"), out var retry) || retry < 0)
            {
                retry = 1;
            }

            // MaxAttempts is retry + 1: the default retry of 1 gives 2 attempts, and retry 0 gives
            // a single attempt. Math.Max keeps at least one.
            return new DocumentSessionSettings(enabled, url, authMode, headerName, headerPrefix, queryParameter, token,
                TimeSpan.FromMilliseconds(timeoutMs), Math.Max(1, retry + 1));
        }
    }

    /// <summary>
    /// Immutable settings snapshot built by LoadSettings on each refresh and shared by the request
    /// helpers.
    /// </summary>
    internal sealed class DocumentSessionSettings
    {
        public DocumentSessionSettings(bool enabled, string baseUrl, DocumentSessionAuthMode authMode, string headerName,
            string headerPrefix, string queryParameter, string token, TimeSpan timeout, int maxAttempts)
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
        public string HeaderName { get; }
        public string HeaderPrefix { get; }
        public string QueryParameter { get; }
        public string Token { get; }
        public TimeSpan Timeout { get; }
        public int MaxAttempts { get; }
    }

}
