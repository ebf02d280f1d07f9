/*
 * Declares getting a list of ServiceHealth for a user and customer id, either synchronously or as
 * a Task whose cancellation token defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.ServicesHealth.Entities;

namespace Storage.Server.Services.ServicesHealth
{
    public interface ICheckHealthService
    {
        List<ServiceHealth> GetHealths(User user, int customerId);
        Task<List<ServiceHealth>> GetHealthsAsync(User user, int customerId, CancellationToken cancellationToken = default);
    }
}
