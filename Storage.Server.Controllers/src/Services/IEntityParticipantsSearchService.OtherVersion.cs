/*
 * Participant search contract; results are untyped objects, so callers must know the concrete
 * shape returned.
 */
using System.Collections.Generic;
using Storage.Server.Controllers.Controllers.Entities;

namespace Storage.Server.Controllers.Services
{
  public interface IEntityParticipantsSearchService
  {
    /// <summary>
    /// Поиск участников сущностей.
    /// </summary>
    IEnumerable<object> SearchEntityParticipants(EntityParticipantsSearchRequest request);
  }
}
