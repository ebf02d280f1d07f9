/*
 * Declares storage for document monitoring sessions identified by callback and participant keys. A
 * session is saved on open, a version id is attached by key pair, and pending edits are fetched by
 * callback key and marked saved by record id. Sessions and collaboration event keys are then read
 * back per document, and records are deleted by event key.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Dal.UserActions;

public interface IDocumentMonitoringRepository
{
    void SaveOpen(DocumentMonitoringSession session);

    bool SetLastVersion(string callbackKey, string participantKey, long versionId);

    List<DocumentMonitoringSession> GetPendingEdits(string callbackKey);

    void MarkEditSaved(IReadOnlyCollection<long> ids, DateTime editAt);

    List<DocumentMonitoringSession> GetEditedSessions(long documentId, DateTime? rangeStart, DateTime? rangeEnd);

    List<string> GetCollaborationEventKeys(long documentId);

    void SaveParticipants(long actionId, IReadOnlyCollection<long> userIds);

    void DeleteByEventKeys(IReadOnlyCollection<string> eventKeys);
}
