using Storage.Server.Services.Events.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Events
{
    /// <summary>
    /// Every member is async and takes a CancellationToken. Customer ids here are int, while event
    /// ids elsewhere are long.
    /// </summary>
    public interface IExchangeCalendarSyncService
    {
        /// <summary>
        /// Синхронизирует календарные данные Exchange для всех клиентов с включенным сервисом.
        /// </summary>
        Task SyncAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Синхронизирует календарные данные Exchange для одного клиента.
        /// </summary>
        Task SyncCustomerAsync(int customerId, CancellationToken cancellationToken);

        /// <summary>
        /// Возвращает календари пользователей Exchange для клиента.
        /// </summary>
        Task<IReadOnlyCollection<ExchangeUserCalendarInfo>> GetCalendarsAsync(int customerId, CancellationToken cancellationToken);
    }
}
