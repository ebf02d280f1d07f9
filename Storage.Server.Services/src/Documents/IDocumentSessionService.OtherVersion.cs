/*
 * Declares one void refresh over a collection of entity ids of a given EntityTypes.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.Documents;

public interface IDocumentSessionService
{
    void RefreshSessions(EntityTypes entityType, IReadOnlyCollection<long> entityIds);
}
