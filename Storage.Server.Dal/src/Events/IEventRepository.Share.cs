using System;

namespace Storage.Server.Dal.Events;

/// <summary>
/// The member of the other piece of IEventRepository (IEventRepository.OtherVersion.cs) that its callers use and
/// IEventRepository.cs lacks.
/// </summary>
public partial interface IEventRepository
{
    /// <summary>
    /// Получить дату последнего изменения расписания события, к которому расшарен ресурс
    /// </summary>
    /// <param name="eventId">Id события</param>
    DateTime? GetLastModificationDateForShare(long eventId, ITransactionalSessionContext transaction);
}
