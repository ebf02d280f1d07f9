using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Auth;
using Storage.Dal.Postgre.Impl.Federation;
using Storage.Dal.Postgre.Impl.Messages;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Federation;
using Storage.Server.Services.Impl.Messages;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Users;

[CollectionDefinition(nameof(FederationAdminServiceTests), DisableParallelization = true)]
public class FederationAdminServiceTestsCollection;

/// <summary>
/// Alone: the replication service of a test host running beside it could read the peer before it is disabled and mark
/// it Unreachable after, which lets it in again.
/// </summary>
[Collection(nameof(FederationAdminServiceTests))]
public class FederationAdminServiceTests
{
    [Fact]
    public async Task PeerServerBelongsToItsCustomerAndIsKnownByItsServiceKeyUntilDisabled()
    {
        var customers = new CustomerRepository(Database.Provider);
        var owner = customers.Add(new Customer { Title = "fed-owner-" + Guid.NewGuid().ToString("N"), Company = "test" });
        var other = customers.Add(new Customer { Title = "fed-other-" + Guid.NewGuid().ToString("N"), Company = "test" });

        var servers = new FederationServerRepository(Database.Provider);
        var changeLog = new FederationChangeLogRepository(Database.Provider);
        var snapshots = new FederationSnapshotRepository(Database.Provider);
        var admin = new FederationAdminService(servers, changeLog, snapshots, new ClientsRepository(Database.Provider),
            new MessageSettingsService(new MessageSettingsRepository(Database.Provider), NullLoggerFactory.Instance),
            new ConfigurationBuilder().Build(), NullLogger<FederationAdminService>.Instance);
        var feed = new FederationFeedService(servers, changeLog, snapshots);

        var serviceKey = "key-" + Guid.NewGuid().ToString("N");
        var created = await admin.CreateServerAsync(owner.Id, new FederationServerEditDto
        {
            Name = " peer ", Endpoint = "https://peer.example.org/", ServiceKey = serviceKey, State = 0,
            ExportAll = false, ExportScope = new List<FederationExportScopeItemDto> { new() { Id = owner.Id } }
        });

        // The key is kept as a thumbprint only; the scope and the trimmed address come back.
        Assert.True(created.HasServiceKey);
        Assert.Equal("peer", created.Name);
        Assert.Equal("https://peer.example.org", created.Endpoint);
        Assert.False(created.ExportAll);
        Assert.Equal(owner.Id, Assert.Single(created.ExportScope).Id);
        Assert.DoesNotContain(await servers.GetAllAsync(), x => x.ServiceKeyThumbprint == serviceKey);

        // Another customer neither sees nor changes nor deletes the server.
        Assert.DoesNotContain(await admin.GetServersAsync(other.Id), x => x.Id == created.Id);
        await Assert.ThrowsAsync<ApiException>(() => admin.UpdateServerAsync(created.Id, other.Id,
            new FederationServerEditDto { Name = "x", Endpoint = "https://x.example.org", State = 0 }));
        await Assert.ThrowsAsync<ApiException>(() => admin.DeleteServerAsync(created.Id, other.Id));
        // A server without a http(s) address is refused.
        await Assert.ThrowsAsync<ApiException>(() => admin.CreateServerAsync(owner.Id,
            new FederationServerEditDto { Name = "bad", Endpoint = "peer.example.org", State = 0 }));

        // The peer is known by its key, and its export covers the owner alone.
        var caller = await feed.AuthenticateServerAsync(serviceKey);
        Assert.Equal(created.Id, caller?.ServerId);
        Assert.Null(await feed.AuthenticateServerAsync(serviceKey + "x"));
        Assert.Null(await feed.AuthenticateServerAsync(string.Empty));
        var preview = await admin.GetExportScopePreviewAsync(owner.Id, created.ExportScope);
        Assert.Equal(1, preview.Customers);

        // Widening the export raises the scope version the feed reports, so the peer restores from snapshots.
        var before = (await feed.GetChangesAsync(caller, 0, 10, false, null))!.ScopeVersion;
        await admin.UpdateServerAsync(created.Id, owner.Id,
            new FederationServerEditDto { Name = "peer", Endpoint = "https://peer.example.org", State = 0, ExportAll = true });
        Assert.Equal(before + 1, (await feed.GetChangesAsync(caller, 0, 10, false, null))!.ScopeVersion);

        // Disabled by its owner (empty key keeps the key), the peer is no longer let in.
        await admin.UpdateServerAsync(created.Id, owner.Id,
            new FederationServerEditDto { Name = "peer", Endpoint = "https://peer.example.org", State = 2 });
        Assert.True(Assert.Single(await admin.GetServersAsync(owner.Id)).HasServiceKey);
        Assert.Null(await feed.AuthenticateServerAsync(serviceKey));

        await admin.DeleteServerAsync(created.Id, owner.Id);
        Assert.Null(await servers.GetByIdAsync(created.Id));
    }
}
