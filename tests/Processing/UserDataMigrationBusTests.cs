using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Storage.Server.Tests.Jobs;
using Xunit;

namespace Storage.Server.Tests.Processing;

/// <summary>
/// POST api/v2/Profile/MigrateUserData publishes MigrateUserDataBatchMessage for the batch task it saves;
/// MigrateUserDataBatchMessageHandler expands a running batch into one data migration task a pair.
/// </summary>
public class UserDataMigrationBusTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public UserDataMigrationBusTests(HostFactory factory) => _factory = factory;

    [Fact]
    public async Task MigrationRouteBatchIsExpandedByTheHandlerIntoAPairTask()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var from = new SignedInClient(_factory);
        var to = new SignedInClient(_factory);

        var response = await admin.SendAsync(HttpMethod.Post, "/api/v2/Profile/MigrateUserData",
            "{\"pairs\":[{\"fromUserId\":" + from.UserId + ",\"toUserId\":" + to.UserId + ",\"mode\":1}]}");
        Assert.True(response.Status == 200, response.Body);
        var batchId = (long)Newtonsoft.Json.Linq.JObject.Parse(response.Body)["taskId"];

        var pairTasks = 0L;
        for (var i = 0; i < 60 && pairTasks == 0; i++, await Task.Delay(500))
        {
            using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
            pairTasks = connection.ExecuteScalar<long>(
                @"SELECT count(*) FROM public.""Tasks"" WHERE ""ParentId"" = :batchId", new { batchId });
        }
        Assert.Equal(1, pairTasks);
    }
}
