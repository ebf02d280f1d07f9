/*
 * Declares a single call refreshing sessions for many ids of one EntityTypes kind.
 */
namespace Storage.Server.Services.Documents
{
    using Storage.Server.Contracts;
    using System.Collections.Generic;

    public interface IDocumentSessionService
{
        void RefreshSessions(EntityTypes entityType, IReadOnlyCollection<long> entityIds);
    }
}
