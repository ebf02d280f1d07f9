/*
 * Declares one asynchronous, cancellable bool operation pairing a file id with a storage id.
 */
namespace Storage.Server.Services.Documents;

public interface IDocumentOrchestrationService
{
    Task<bool> EnsureFileSyncedAsync(long fileId, long storageId, CancellationToken cancellationToken);
}
