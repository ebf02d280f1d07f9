/*
 * Saves batches of ExportedDocumentOrDirectory records, reads one by its from id and deletes by
 * from id.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IExportedDirectoryRepository
{
    void Save(List<ExportedDocumentOrDirectory> items);
    ExportedDocumentOrDirectory GetByFromId(long id);
    void DeleteByFrom(long id);
}
