/*
 * Saves export records in batches and reads or deletes a single record by its source id.
 */
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Files
{
    public interface IExportedDirectoryRepository
    {
        void Save(List<ExportedDocumentOrDirectory> items);

        ExportedDocumentOrDirectory GetByFromId(long id);

        void DeleteByFrom(long id);
    }
}
