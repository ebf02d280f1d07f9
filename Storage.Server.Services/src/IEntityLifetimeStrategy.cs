// ReSharper disable CheckNamespace

using Storage.Server.Contracts;

namespace Storage.Server.Services;

/// <summary>
/// Reports its entity type and processes an expired entity by id.
/// </summary>
public interface IEntityLifetimeStrategy
{
    EntityTypes GetEntityType();
    void ProcessExpired(long entityId);
}
