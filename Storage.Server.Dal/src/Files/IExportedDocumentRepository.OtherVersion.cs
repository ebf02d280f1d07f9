/*
 * Stores exported document mappings, either one at a time from a string user id to a target id and
 * tenant, or as a batch. It also reads ExportedUser rows by user ids or by customer.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IExportedDocumentRepository
{
    void Save(string fromUserId, long toId, int tenant);
    void Save(List<ExportedDocumentOrDirectory> items);
    ExportedDocumentOrDirectory GetByFromId(long id);
    List<ExportedUser> GetUsers(List<long> userIds);
    ExportedUser GetSingleUsers(int customerId);
    void DeleteByFromId(long id);
}
