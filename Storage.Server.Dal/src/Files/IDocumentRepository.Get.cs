using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files
{
    /// <summary>
    /// The members of the other piece of IDocumentRepository (IDocumentRepository.OtherVersion.cs) that its
    /// callers use and IDocumentRepository.cs lacks.
    /// </summary>
    public partial interface IDocumentRepository
    {
        /// <summary>
        ///   Выборка записей по произвольному запросу
        /// </summary>
        /// <param name="request">Dal-объект с фильтрами</param>
        List<DocumentInfo> Get(GetDocument request);

        /// <summary>
        /// Функция удаления старых версий документа
        /// </summary>
        ICollection<DocumentVersion> DeleteOldVersions(long docId, int limit = 99);
    }
}
