/*
 * Contract that processes an expired item from its EntityLifetime record.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services;

public interface IExpirableEntityService
{
    void ProcessExpired(EntityLifetime lifetime);
}
