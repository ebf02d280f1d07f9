/*
 * Handles export records for documents and users: single saves keyed by source user id, target id
 * and tenant, batch saves, lookup and deletion by source id, and exported-user lookup by user ids
 * or customer.
 */
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Files
{
    public interface IExportedDocumentRepository
    {
        void Save(string fromUserId, long toId, int tenant);
        void Save(List<ExportedDocumentOrDirectory> items);
        ExportedDocumentOrDirectory GetByFromId(long id);
        List<ExportedUser> GetUsers(List<long> userIds);
        ExportedUser GetSingleUsers(int customerId);
        void DeleteByFromId(long id);
    }
}
