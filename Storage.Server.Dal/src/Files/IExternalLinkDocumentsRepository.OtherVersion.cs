/*
 * Saves, reads by ids or by directory, and removes ExternalLinkDocuments records, and Save returns
 * a list.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Dal.Files;

public interface IExternalLinkDocumentsRepository
{
    List<ExternalLinkDocuments> Save(List<ExternalLinkDocuments> externalLinks);
    List<ExternalLinkDocuments> Get(List<long> ids);
    List<ExternalLinkDocuments> GetByDirectoryId(long directoryId);
    void Remove(List<long> ids);
}
