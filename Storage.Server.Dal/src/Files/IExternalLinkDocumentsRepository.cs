using System.Collections.Generic;

using Storage.Server.Contracts.Entities;


namespace Storage.Server.Dal.Files
{
    /// <summary>
    /// External document links; Save returns the stored links, Get looks them up by id list.
    /// </summary>
    public interface IExternalLinkDocumentsRepository
    {
        List<ExternalLinkDocuments> Save(List<ExternalLinkDocuments> externalLinks);
        /// <summary>
        /// An empty id list is a valid input for lookup.
        /// </summary>
        List<ExternalLinkDocuments> Get(List<long> ids);
        List<ExternalLinkDocuments> GetByDirectoryId(long directoryId);
        /// <summary>
        /// Полное удаление ссылок на документы из БД.
        /// </summary>
        /// <param name="ids">Список идентификаторов ссылок.</param>
        void Remove(List<long> ids);
    }
}
