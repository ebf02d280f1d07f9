using System.Net;
using System.Net.Sockets;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Job 19: the hosted services of 002 do their work in the started program.</summary>
public class HostedServiceJobsTests
{
    /// <summary>
    /// The federation replication loop, started with the program, polls a partner server of the database over HTTPS;
    /// a partner that drops the connection is marked unreachable, and its last contact stays unset.
    /// </summary>
    [Fact]
    public async Task FederationReplicationPassReachesThePartnerAndMarksItUnreachable()
    {
        using var partner = new TcpListener(IPAddress.Loopback, 0);
        partner.Start();
        var endpoint = "http://127.0.0.1:" + ((IPEndPoint)partner.LocalEndpoint).Port;
        long serverId, selfId;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            // A company of its own whose own card polls each second: the program with the key then polls again at once
            // when another started program held the partner.
            var customerId = connection.ExecuteScalar<int>(
                @"INSERT INTO public.""Customers"" (""Title"", ""Company"", ""Status"", ""Uid"") VALUES ('Partner', 'Partner', 1, gen_random_uuid()) RETURNING ""Id""");
            const string insert = @"INSERT INTO public.""FederationServers"" (""Uid"", ""Name"", ""Endpoint"", ""LinkedCustomerId"", ""PollSeconds"", ""IsSelf"", ""State"")
                  VALUES (gen_random_uuid(), :name, :endpoint, :customerId, 1, :isSelf, :state) RETURNING ""Id""";
            var state = (int)FederationServerState.Active;
            selfId = connection.ExecuteScalar<long>(insert, new { name = "self", endpoint = "http://localhost:5080", customerId, isSelf = true, state });
            serverId = connection.ExecuteScalar<long>(insert,
                new { name = "partner-" + Guid.NewGuid().ToString("N")[..8], endpoint, customerId, isSelf = false, state });
        }

        try
        {
            using var factory = new HostFactory();
            using var host = factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration(c => c.AddInMemoryCollection(
                new Dictionary<string, string> { ["Federation:ServiceKey"] = "job-test-service-key" })));
            _ = host.Services;

            // The pass asks the partner's change feed; the client turns http:// into https://, so a TLS handshake comes in.
            using (var accepted = await partner.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(60)))
            {
                var first = new byte[1];
                Assert.Equal(1, await accepted.GetStream().ReadAsync(first).AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.Equal(0x16, first[0]);
            }

            (int State, DateTime? LastContactAt) row = default;
            for (var i = 0; i < 120 && row.State != (int)FederationServerState.Unreachable; i++)
            {
                await Task.Delay(250);
                using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
                row = connection.QuerySingle<(int, DateTime?)>(
                    @"SELECT ""State"", ""LastContactAt"" FROM public.""FederationServers"" WHERE ""Id"" = :serverId", new { serverId });
            }

            Assert.Equal((int)FederationServerState.Unreachable, row.State);
            Assert.Null(row.LastContactAt);
        }
        finally
        {
            using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
            connection.Execute(@"DELETE FROM public.""FederationServers"" WHERE ""Id"" IN (:serverId, :selfId)", new { serverId, selfId });
        }
    }
}
