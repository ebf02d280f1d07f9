using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl;
using Storage.Dal.Postgre.Impl.Locks;
using Storage.Server.Contracts.Locks;
using Storage.Server.Dal;
using Storage.Server.Services.Impl.Locks;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Files;

/// <summary>
/// Locks of two processes on the LockStat store of PostgreSQL, through the real LockService,
/// EntityTypeCache, LockStatRepository and ProcessRegistryService.
/// </summary>
public sealed class LockServiceTests : IAsyncLifetime
{
    // An entity type of its own, so no other lock of the database is touched.
    private readonly int _entityType = 700000 + Random.Shared.Next(100000);
    private readonly SessionProvider _sessions = new(Database.Provider);
    private readonly ProcessRegistryRepository _registry = new(Database.Provider, NullLogger<ProcessRegistryRepository>.Instance);
    private readonly List<ProcessRegistryService> _processes = new();
    private readonly List<LockService> _services = new();

    [Fact]
    public async Task OwnershipIsExclusiveBetweenProcessesAndTimeBasedLocksKeepTheirInterval()
    {
        var first = CreateService();
        var second = CreateService();
        var evicted = new List<string>();
        Task OnEvict(int type, string id, CancellationToken ct)
        {
            evicted.Add(id);
            return Task.CompletedTask;
        }

        var handle = await first.TryAcquireOwnershipAsync(_entityType, "mailbox-1", "lock", "test", OnEvict);
        Assert.NotNull(handle);

        // The other process is refused while the owner is alive, both to acquire and to declare.
        Assert.Null(await second.TryAcquireOwnershipAsync(_entityType, "mailbox-1", "lock", "test", OnEvict));
        Assert.False((await second.TryDeclareAsync(_entityType, "mailbox-1", "lock", "test", OnEvict)).Success);
        Assert.True((await second.TryDeclareAsync(_entityType, "mailbox-2", "lock", "test", OnEvict)).Success);

        // The owner gets the released lock back, and its own declare succeeds.
        handle.Release();
        handle.Release();
        var again = await first.TryAcquireOwnershipAsync(_entityType, "mailbox-1", "lock", "test", OnEvict);
        Assert.NotNull(again);
        Assert.Same(handle.Entry, again.Entry);
        Assert.True((await first.TryDeclareAsync(_entityType, "mailbox-1", "lock", "test", OnEvict)).Success);
        Assert.Empty(evicted);

        // A time-based lock is granted once per interval, whoever asks.
        var granted = await first.TryAcquireTimeBasedAsync(_entityType, "mailbox-1", "fetch", TimeSpan.FromHours(1), "fetch");
        Assert.True(granted.Acquired);
        var refused = await second.TryAcquireTimeBasedAsync(_entityType, "mailbox-1", "fetch", TimeSpan.FromHours(1), "fetch");
        Assert.False(refused.Acquired);
        Assert.True(refused.NextAllowedAt > DateTime.UtcNow.AddMinutes(50));
    }

    private LockService CreateService()
    {
        var process = new ProcessRegistryService(new ProcessInfoParams(ProcessType.Api), _registry, _sessions,
            NullLogger<ProcessRegistryService>.Instance);
        // Registered as running with a fresh heartbeat, as the registry's own loop does on start.
        using (var ctx = _sessions.Get())
            _registry.Add(new ProcessInfo(process.ProcessId, ProcessType.Api, "files-tests", Environment.ProcessId), ctx);
        _processes.Add(process);

        var service = new LockService(new LockStatRepository(Database.Provider), process, _sessions, NullLogger<LockService>.Instance);
        _services.Add(service);
        return service;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var service in _services)
            await service.DisposeAsync();

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var keys = _processes.Select(p => p.ProcessId).ToArray();
        connection.Execute("DELETE FROM public.\"LockStat\" WHERE \"EntityType\" = @EntityType", new { EntityType = _entityType });
        connection.Execute("DELETE FROM public.\"ProcessRoundStats\" WHERE \"EntityType\" = @EntityType", new { EntityType = _entityType });
        connection.Execute("DELETE FROM public.\"ProcessRegistry\" WHERE \"Key\" = ANY(@Keys)", new { Keys = keys });
    }
}
