using System.Collections.Generic;
using Storage.Server.Controllers.Controllers.Entities;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Поиск потенциальных участников для сервиса совместной работы.
    /// </summary>
    public interface IEntityParticipantsSearchService
    {
        /// <summary>
        /// Выполняет поиск и возвращает объекты нужного формата.
        /// </summary>
        IEnumerable<object> SearchEntityParticipants(EntityParticipantsSearchRequest request);
    }
}
