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
/// MigrateUserDataBatchMessageHandler expands a running batch into one data migration task a pair, which
/// MigrateUserDataMessageHandler then runs to Completed (3). The users' roots are made by the test (see SignedInClient).
/// </summary>
public class UserDataMigrationBusTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public UserDataMigrationBusTests(HostFactory factory) => _factory = factory;

    [Fact]
    public async Task MigrationRouteBatchIsExpandedIntoAPairTaskThatCompletes()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var from = new SignedInClient(_factory);
        var to = new SignedInClient(_factory);
        from.CreateFolder();
        to.CreateFolder();

        var response = await admin.SendAsync(HttpMethod.Post, "/api/v2/Profile/MigrateUserData",
            "{\"pairs\":[{\"fromUserId\":" + from.UserId + ",\"toUserId\":" + to.UserId + ",\"mode\":1}]}");
        Assert.True(response.Status == 200, response.Body);
        var batchId = (long)Newtonsoft.Json.Linq.JObject.Parse(response.Body)["taskId"];

        int? pairStatus = null;
        for (var i = 0; i < 60 && pairStatus is null or 2; i++, await Task.Delay(500))
        {
            using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
            pairStatus = connection.ExecuteScalar<int?>(
                @"SELECT ""Status"" FROM public.""Tasks"" WHERE ""ParentId"" = :batchId", new { batchId });
        }
        Assert.Equal(3, pairStatus);
    }
}
