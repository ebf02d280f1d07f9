/*
 * Declares three void operations: saving an open, registering a version, and closing a session
 * keyed by a callback string with optional participant keys.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents;

public interface IDocumentMonitoringService
{
    void SaveOpen(DocumentOpenMonitoringRequest request);
    void RegisterVersion(DocumentVersionMonitoringRequest request);
    void CloseSession(string callbackKey, ApiContext context,
        IReadOnlyCollection<string> participantKeys = null);
}
