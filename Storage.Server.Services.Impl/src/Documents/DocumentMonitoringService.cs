/*
 * Records when documents are opened and saved and turns those records into user-action history.
 * SaveOpen stores a monitoring session per opener, keyed by callback key and participant key, and
 * logs an open action. RegisterVersion attaches saved version ids to those sessions; when the
 * editing session closes, it emits one edit action per session that saved a version. It then
 * recomputes overlapping collaboration periods for each affected document. A shared lock
 * serialises session writes with the version and close steps. Both public entry points log
 * failures instead of throwing.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Сервис мониторинга открытий и редактирований документов.
/// </summary>
public sealed class DocumentMonitoringService : IDocumentMonitoringService
{
    /// <summary>
    /// Session storage used by every path below; it holds open sessions, their last version ids,
    /// saved-edit flags, collaboration event keys and participant lists.
    /// </summary>
    private readonly IDocumentMonitoringRepository _monitoringRepository;
    private readonly IUserActionRepository _userActionRepository;
    private readonly IUserActionService _userActionService;
    private readonly ICustomerRepository _customerRepository;
    private readonly IDocumentDirectoryRepository _directoryRepository;
    private readonly IDocumentRepository _documentRepository;
    /// <summary>
    /// Содержит lock синхронизации.
    /// </summary>
    private readonly object _sync = new();
    private readonly ILogger<DocumentMonitoringService> _logger;

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="DocumentMonitoringService"/>.
    /// </summary>
    /// <param name="monitoringRepository">Репозиторий мониторинга.</param>
    /// <param name="userActionRepository">Репозиторий действий пользователей.</param>
    /// <param name="userActionService">Сервис записи действий пользователей.</param>
    /// <param name="customerRepository">Репозиторий организаций.</param>
    /// <param name="directoryRepository">Репозиторий папок.</param>
    /// <param name="documentRepository">Репозиторий документов.</param>
    /// <param name="logger">Логгер.</param>
    public DocumentMonitoringService(
        IDocumentMonitoringRepository monitoringRepository,
        IUserActionRepository userActionRepository,
        IUserActionService userActionService,
        ICustomerRepository customerRepository,
        IDocumentDirectoryRepository directoryRepository,
        IDocumentRepository documentRepository,
        ILogger<DocumentMonitoringService> logger)
    {
        _monitoringRepository = monitoringRepository;
        _userActionRepository = userActionRepository;
        _userActionService = userActionService;
        _customerRepository = customerRepository;
        _directoryRepository = directoryRepository;
        _documentRepository = documentRepository;
        _logger = logger;
    }

    /// <inheritdoc />
    public void SaveOpen(DocumentOpenMonitoringRequest request)
    {
        // A call without a document or callback key is silently ignored, because later version
        // callbacks locate sessions only by callback key.
        if (request?.Document == null || string.IsNullOrWhiteSpace(request.CallbackKey))
        {
            return;
        }

        try
        {
            // The "N" format gives 32 hex digits without hyphens. The same id is embedded in the
            // open event key here and in the edit event key built later from the stored session.
            var monitoringSessionId = Guid.NewGuid().ToString("N");
            // Anonymous openers are keyed by the editor user id if one is given. Otherwise the key
            // is built from the link id, so a request with neither yields the text "link:" with
            // nothing after it.
            var participantKey = request.User == null
                ? DocumentMonitoringKeys.ForAnonymous(request.EditorUserId ?? $"link:{request.Link?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
                : DocumentMonitoringKeys.ForUser(request.User.Id);
            var snapshot = CreateSnapshot(request.Document, request.User);
            // Anonymous users get a fixed label in the default culture rather than the snapshot
            // name, which is null when there is no user.
            var userName = request.User == null ? DocumentMonitoringTexts.Anonymous(CultureConst.Default) : snapshot.UserName;
            var openedAt = DateTime.UtcNow;
            var session = new DocumentMonitoringSession
            {
                CallbackKey = request.CallbackKey,
                ParticipantKey = participantKey,
                MonitoringSessionId = monitoringSessionId,
                DocumentId = request.Document.Id,
                UserId = request.User?.Id ?? -1L,
                LinkId = request.Link?.Id,
                CustomerId = snapshot.CustomerId,
                UserName = userName,
                OrganizationName = snapshot.OrganizationName,
                DocumentName = snapshot.DocumentName,
                DocumentPath = snapshot.DocumentPath,
                OpenedAt = openedAt
            };

            // The inner catch lets the open action still be written when the session cannot be
            // stored. The later edit for that opener is then lost, because EmitEdits finds no
            // pending session.
            try
            {
                // Taken so this insert cannot interleave with the version bookkeeping and edit
                // marking that RegisterVersion does under the same lock.
                lock (_sync)
                {
                    _monitoringRepository.SaveOpen(session);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Не удалось сохранить сессию открытия. DocumentId={DocumentId}; CallbackKey={CallbackKey}",
                    request.Document.Id,
                    request.CallbackKey);
            }

            // External opens are recorded under a separate action type; everything else about the
            // record is identical.
            var type = request.IsExternal ? UserActionType.DocumentOpenUid : UserActionType.DocumentOpen;
            _userActionService.Save(
            [
                new UserActionData
                {
                    // Anonymous sessions carry -1, and CreateEditAction later treats any id at or
                    // below zero as anonymous.
                    UserId = session.UserId,
                    UserName = userName,
                    Type = type,
                    EntityType = EntityTypes.Document,
                    EntityId = request.Document.Id,
                    Date = openedAt,
                    CustomerId = snapshot.CustomerId,
                    EventKey = DocumentMonitoringKeys.OpenEvent(monitoringSessionId),
                    Obj = new DocumentOpenUserActionJson
                    {
                        Request = request.Request,
                        Response = request.Response,
                        Document = request.Document,
                        Link = request.Link,
                        Context = request.Context,
                        MonitoringSessionId = monitoringSessionId,
                        LinkId = request.Link?.Id,
                        DocumentName = snapshot.DocumentName,
                        DocumentPath = snapshot.DocumentPath,
                        OrganizationName = snapshot.OrganizationName,
                        IsAnonymous = request.User == null
                    }
                }
            ]);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Не удалось записать открытие документа. DocumentId={DocumentId}; CallbackKey={CallbackKey}",
                request.Document.Id,
                request.CallbackKey);
        }
    }

    /// <inheritdoc />
    public void RegisterVersion(DocumentVersionMonitoringRequest request)
    {
        // Unlike SaveOpen, a missing document id is tolerated, because sessions are found by
        // callback key alone.
        if (request == null || string.IsNullOrWhiteSpace(request.CallbackKey))
        {
            return;
        }

        try
        {
            List<DocumentMonitoringSession>? edits = null;
            // Version recording and edit emission happen together under the lock, so a concurrent
            // SaveOpen cannot add a session between them. Building and saving actions happens
            // outside the lock.
            lock (_sync)
            {
                RememberVersion(request);

                // Intermediate version callbacks only update LastVersionId. Edit actions are
                // produced only when the request says the editing session closed.
                if (request.SessionClosed)
                {
                    edits = EmitEdits(request);
                }
            }

            if (edits == null || edits.Count == 0)
            {
                return;
            }

            var actions = new List<UserActionData>(edits.Count);
            foreach (var session in edits)
            {
                // The null-forgiving EditAt is set by EmitEdits on every returned session.
                // LastVersionId is above zero because of the filter there, so the fallback 0 is
                // not reached.
                actions.Add(CreateEditAction(
                    session,
                    request,
                    session.EditAt!.Value,
                    session.LastVersionId ?? 0));
            }

            if (actions.Count > 0)
            {
                _userActionService.Save(actions);
            }

            // Collaboration is rebuilt once per document over the window from the earliest open to
            // the latest edit among the sessions just closed.
            foreach (var group in edits.GroupBy(x => x.DocumentId))
            {
                RebuildCollaboration(group.Key, group.Min(x => x.OpenedAt), group.Max(x => x.EditAt!.Value));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Не удалось записать итоговое редактирование. DocumentId={DocumentId}; CallbackKey={CallbackKey}",
                request.DocumentId,
                request.CallbackKey);
        }
    }

    /// <inheritdoc />
    public void CloseSession(string callbackKey, ApiContext context, IReadOnlyCollection<string>? participantKeys = null)
    {
        // Closing carries no version and an empty author list, so RememberVersion does nothing.
        // Only EmitEdits runs, optionally limited to the given participant keys.
        RegisterVersion(new DocumentVersionMonitoringRequest
        {
            CallbackKey = callbackKey,
            SessionClosed = true,
            ParticipantKeys = participantKeys,
            Context = context,
            Authors = Array.Empty<DocumentMonitoringAuthor>()
        });
    }

    /// <summary>
    /// Stamps the incoming version id on the session of each distinct author within this callback
    /// key. Requests without a positive version or without authors are skipped.
    /// </summary>
    private void RememberVersion(DocumentVersionMonitoringRequest request)
    {
        if (request.VersionId <= 0 || request.Authors == null)
        {
            return;
        }

        foreach (var author in Distinct(request.Authors))
        {
            // A false result means no session matches this callback and participant key. It is
            // only logged, and the author's edit is then never emitted.
            if (!_monitoringRepository.SetLastVersion(request.CallbackKey, author.ParticipantKey, request.VersionId))
            {
                _logger.LogWarning(
                    "Открытие не связано с сохранением документа. DocumentId={DocumentId}; CallbackKey={CallbackKey}; ParticipantKey={ParticipantKey}",
                    request.DocumentId,
                    request.CallbackKey,
                    author.ParticipantKey);
            }
        }
    }

    /// <summary>
    /// Selects pending sessions for the callback key that have saved at least one version. It marks
    /// them saved with one shared timestamp and returns them with EditAt and EditSaved updated in
    /// memory.
    /// </summary>
    private List<DocumentMonitoringSession> EmitEdits(DocumentVersionMonitoringRequest request)
    {
        var sessions = _monitoringRepository.GetPendingEdits(request.CallbackKey)
            .Where(x => x.LastVersionId.GetValueOrDefault() > 0L);
        // A null list means every participant; a list containing only blank keys yields an empty
        // set and so no edits.
        if (request.ParticipantKeys != null)
        {
            var keys = new HashSet<string>(
                request.ParticipantKeys.Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.Ordinal);
            sessions = sessions.Where(x => keys.Contains(x.ParticipantKey));
        }
        var result = sessions.ToList();
        if (result.Count == 0)
        {
            return result;
        }

        // All sessions closed by one call share a single edit time, which becomes both the action
        // date and the end of each work period.
        var editAt = DateTime.UtcNow;
        _monitoringRepository.MarkEditSaved(result.Select(x => x.Id).ToArray(), editAt);
        foreach (var session in result)
        {
            session.EditAt = editAt;
            session.EditSaved = true;
        }

        return result;
    }

    private UserActionData CreateEditAction(
        DocumentMonitoringSession session,
        DocumentVersionMonitoringRequest request,
        DateTime editAt,
        long versionId)
    {
        // A document name supplied with the save callback takes precedence over the name captured
        // when the session opened.
        var documentName = string.IsNullOrWhiteSpace(request.DocumentName)
            ? session.DocumentName
            : request.DocumentName;

        return new UserActionData
        {
            UserId = session.UserId,
            UserName = session.UserName,
            Type = UserActionType.DocumentEdit,
            EntityType = EntityTypes.Document,
            EntityId = session.DocumentId,
            Date = editAt,
            CustomerId = session.CustomerId,
            EventKey = DocumentMonitoringKeys.EditEvent(session.MonitoringSessionId),
            Obj = new DocumentEditUserActionJson
            {
                Request = request.Callback,
                Link = request.Link,
                Context = request.Context,
                DocumentId = session.DocumentId,
                DocumentName = documentName,
                MonitoringSessionId = session.MonitoringSessionId,
                LinkId = session.LinkId,
                VersionId = versionId,
                DocumentPath = session.DocumentPath,
                OrganizationName = session.OrganizationName,
                IsAnonymous = session.UserId <= 0L
            }
        };
    }

    /// <summary>
    /// Recomputes collaboration actions for one document. It reloads edited sessions over a time
    /// window, splits them into segments, deletes stored events the new result supersedes and
    /// inserts only segments whose event key is not already stored.
    /// </summary>
    private void RebuildCollaboration(long documentId, DateTime rangeStart, DateTime rangeEnd)
    {
        var existingKeys = _monitoringRepository.GetCollaborationEventKeys(documentId);
        DateTime? loadFrom = rangeStart;
        DateTime? loadTo = rangeEnd;
        // If any stored event key cannot be parsed into a time range, overlap cannot be judged.
        // The whole history is then loaded with open bounds, and every stored key not recreated is
        // deleted.
        foreach (var key in existingKeys)
        {
            if (!DocumentWorkPeriodCalculator.TryGetEventRange(key, out _, out _))
            {
                loadFrom = null;
                loadTo = null;
                break;
            }
        }

        var edited = _monitoringRepository.GetEditedSessions(documentId, loadFrom, loadTo);
        // Sessions whose edit time is not after their open time produce no period. The display
        // name falls back to the anonymous label for ids at or below zero, or else to the numeric
        // user id.
        var periods = edited
            .Where(x => x.EditAt.HasValue && x.EditAt.Value > x.OpenedAt)
            .Select(x => new DocumentWorkPeriod
            {
                ParticipantKey = x.ParticipantKey,
                DisplayName = string.IsNullOrWhiteSpace(x.UserName)
                    ? x.UserId <= 0L ? DocumentMonitoringTexts.Anonymous(CultureConst.Default) : x.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : x.UserName,
                Start = x.OpenedAt,
                End = x.EditAt!.Value
            })
            .ToList();
        var segments = DocumentWorkPeriodCalculator.Calculate(periods);
        // Document name, path, organisation and customer for all segments come from the most
        // recently edited session.
        var snapshot = edited.OrderByDescending(x => x.EditAt).FirstOrDefault();

        var collaborationActions = segments.Select(segment => CreateCollaborationAction(documentId, segment, snapshot)).ToList();
        var createdKeys = collaborationActions.Select(x => x.EventKey).ToHashSet(StringComparer.Ordinal);

        // The overlap window spans the rebuilt periods. For example, periods 10:00–10:40 and
        // 10:20–11:00 give 10:00–11:00, and the requested range is used only when there are none.
        var newFrom = periods.Count == 0 ? rangeStart : periods.Min(x => x.Start);
        var newTo = periods.Count == 0 ? rangeEnd : periods.Max(x => x.End);
        var removedKeys = new List<string>();
        foreach (var key in existingKeys)
        {
            if (createdKeys.Contains(key))
            {
                continue;
            }

            // After a full reload the new segments describe the entire history, so any stored key
            // they did not reproduce is obsolete.
            if (!loadFrom.HasValue)
            {
                removedKeys.Add(key);
                continue;
            }

            if (!DocumentWorkPeriodCalculator.TryGetEventRange(key, out var periodStart, out var periodEnd))
            {
                continue;
            }

            // Strict comparisons: a stored event 09:00–10:00 touching a window starting at 10:00
            // is kept, while 09:30–10:15 overlaps and is deleted.
            if (periodStart < newTo && periodEnd > newFrom)
            {
                removedKeys.Add(key);
            }
        }

        _monitoringRepository.DeleteByEventKeys(removedKeys);

        // Keys that were already stored and were recreated unchanged are neither deleted above nor
        // inserted again.
        var existingKeysSet = existingKeys.ToHashSet(StringComparer.Ordinal);
        var newActions = collaborationActions.Where(x => !existingKeysSet.Contains(x.EventKey)).ToList();
        if (newActions.Count == 0)
        {
            return;
        }

        // These actions are saved straight through the repository rather than the action service,
        // so type code and JSON payload are filled in here.
        foreach (var action in newActions)
        {
            action.TypeCode = action.Type.ToString();
            action.Json = Newtonsoft.Json.JsonConvert.SerializeObject(action.Obj);
        }

        // This call is expected to assign database ids: only actions that come back with a
        // positive Id get participants and descriptions below.
        _userActionRepository.Save(newActions);

        var descriptions = new List<UserActionDescription>();
        foreach (var action in newActions.Where(x => x.Id > 0))
        {
            var json = (DocumentCollaborationUserActionJson)action.Obj!;
            // Participant ids are -1 for anonymous or unparsable keys. They are stored as given.
            _monitoringRepository.SaveParticipants(action.Id, json.Participants?.Select(x => x.UserId).ToList());
            // One description row per supported culture, each formatting that culture's
            // collaboration text with the document name.
            foreach (var culture in CultureConst.Supported)
            {
                descriptions.Add(new UserActionDescription
                {
                    ActionId = action.Id,
                    Culture = culture,
                    Description = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        DocumentMonitoringTexts.Collaboration(culture),
                        json.DocumentName)
                });
            }
        }

        if (descriptions.Count > 0)
        {
            _userActionRepository.SaveDescriptions(descriptions);
        }
    }

    private static UserActionData CreateCollaborationAction(
        long documentId,
        DocumentWorkCollabSegment segment,
        DocumentMonitoringSession? snapshot)
    {
        // Participant keys use the prefixes "user:" and "anon:". For "user:42" the five-character
        // prefix is skipped and 42 parsed. With NumberStyles.None a sign or space, such as
        // "user:-3", fails and gives -1.
        var participants = segment.Participants
            .Select(x => new DocumentCollaborationParticipantJson
            {
                ParticipantKey = x.ParticipantKey,
                UserName = x.DisplayName,
                IsAnonymous = x.ParticipantKey.StartsWith("anon:", StringComparison.Ordinal),
                UserId = x.ParticipantKey.StartsWith("user:", StringComparison.Ordinal)
                         && long.TryParse(x.ParticipantKey.AsSpan(5), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var userId)
                    ? userId
                    : -1L
            })
            .ToList();
        var participantNames = string.Join(", ", participants.Select(x => x.UserName));
        // The first participant with a real user id owns the action; if there is none, the action
        // gets -1 while UserName still lists every display name joined by ", ".
        var primary = participants.FirstOrDefault(x => x.UserId > 0L);
        // The event key comes from the document and segment, and RebuildCollaboration compares
        // these keys to decide what to keep, delete or insert.
        var eventKey = DocumentWorkPeriodCalculator.CreateEventKey(documentId, segment);

        return new UserActionData
        {
            UserId = primary?.UserId ?? -1L,
            UserName = participantNames,
            Type = UserActionType.DocumentCollaboration,
            EntityType = EntityTypes.Document,
            EntityId = documentId,
            Date = segment.End,
            CustomerId = snapshot?.CustomerId,
            EventKey = eventKey,
            Description = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                DocumentMonitoringTexts.Collaboration(CultureConst.Default),
                snapshot?.DocumentName),
            Obj = new DocumentCollaborationUserActionJson
            {
                DocumentId = documentId,
                DocumentName = snapshot?.DocumentName,
                DocumentPath = snapshot?.DocumentPath,
                OrganizationName = snapshot?.OrganizationName,
                PeriodStart = segment.Start,
                PeriodEnd = segment.End,
                Participants = participants
            }
        };
    }

    /// <summary>
    /// Captures names and location at open time. A blank name or a non-positive directory id in the
    /// request is filled from the document repository; a value that is also missing there keeps the
    /// original.
    /// </summary>
    private DocumentSnapshot CreateSnapshot(Contracts.Entities.DocumentInfo document, Contracts.Models.User? user)
    {
        var documentName = document.Name;
        var directoryId = document.DirectoryId;
        if (string.IsNullOrWhiteSpace(documentName) || directoryId <= 0L)
        {
            var documentInfo = _documentRepository
                .GetShort(new List<long> { document.Id })
                .FirstOrDefault();
            if (documentInfo != null)
            {
                if (!string.IsNullOrWhiteSpace(documentInfo.Name))
                {
                    documentName = documentInfo.Name;
                }

                if (documentInfo.DirectoryId > 0L)
                {
                    directoryId = documentInfo.DirectoryId;
                }
            }
        }

        // The user's customer counts only when positive. The organisation name is looked up from
        // it alone, even when the directory supplies a different customer id.
        var customerId = user == null || user.CustomerId <= 0 ? (int?)null : user.CustomerId;
        return new DocumentSnapshot
        {
            DocumentName = documentName,
            DocumentPath = BuildPath(directoryId),
            CustomerId = GetDirectoryCustomerId(directoryId) ?? customerId,
            OrganizationName = customerId == null ? null : _customerRepository.GetById(customerId.Value)?.Company,
            UserName = user == null ? null : string.IsNullOrWhiteSpace(user.Name) ? user.Login : user.Name
        };
    }

    /// <summary>
    /// Prefers the customer of the directory itself, then that of its root; non-positive ids count
    /// as absent, and null results when neither has one.
    /// </summary>
    private int? GetDirectoryCustomerId(long directoryId)
    {
        if (directoryId <= 0L)
        {
            return null;
        }

        var directory = _directoryRepository.GetByIds(new List<long> { directoryId }).FirstOrDefault();
        if (directory?.CustomerId > 0)
        {
            return directory.CustomerId;
        }

        var root = _directoryRepository.GetRoot(directoryId);
        return root?.CustomerId > 0 ? root.CustomerId : null;
    }

    /// <summary>
    /// Builds a slash-separated path of directory names from the root down. For directory 7
    /// "Reports" under 3 "Finance" with no parent, the walk yields "Reports", "Finance", reversed
    /// to "Finance/Reports".
    /// </summary>
    private string? BuildPath(long directoryId)
    {
        if (directoryId <= 0)
        {
            return null;
        }

        var directoryIds = new List<long> { directoryId };
        // The directory and all its ancestors are loaded in one batch so the walk below reads only
        // from the dictionary.
        directoryIds.AddRange(_directoryRepository.GetAllParents(directoryId));
        var parents = _directoryRepository.GetParents(directoryIds)
            .ToDictionary(x => x.Id);
        var parts = new List<string>();
        var current = directoryId;
        // The walk stops after 32 levels or at an id missing from the dictionary; if the starting
        // directory is missing, the result is an empty string rather than null.
        for (var i = 0; i < 32 && parents.TryGetValue(current, out var parent); i++)
        {
            if (!string.IsNullOrWhiteSpace(parent.Name))
            {
                parts.Add(parent.Name);
            }

            // A missing parent marks the root; a directory listed as its own parent also ends the
            // walk instead of looping.
            if (!parent.ParentId.HasValue || parent.ParentId.Value == current)
            {
                break;
            }

            current = parent.ParentId.Value;
        }

        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Drops null authors and blank keys, then keeps the first author for each participant key
    /// using ordinal comparison, so one version is stamped only once per participant.
    /// </summary>
    private static List<DocumentMonitoringAuthor> Distinct(IReadOnlyCollection<DocumentMonitoringAuthor> authors)
    {
        if (authors == null || authors.Count == 0)
        {
            return new List<DocumentMonitoringAuthor>();
        }

        return authors
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.ParticipantKey))
            .GroupBy(x => x.ParticipantKey, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToList();
    }

    /// <summary>
    /// Сведения о документе и пользователе на момент открытия.
    /// </summary>
    private sealed class DocumentSnapshot
    {
        /// <summary>
        /// Получает или задает название.
        /// </summary>
        public string? DocumentName { get; set; }
        /// <summary>
        /// Получает или задает path документа.
        /// </summary>
        public string? DocumentPath { get; set; }
        /// <summary>
        /// Получает или задает CustomerId.
        /// </summary>
        public int? CustomerId { get; set; }
        /// <summary>
        /// Получает или задает OrganizationName.
        /// </summary>
        public string? OrganizationName { get; set; }
        /// <summary>
        /// Получает или задает UserName.
        /// </summary>
        public string? UserName { get; set; }
    }
}
