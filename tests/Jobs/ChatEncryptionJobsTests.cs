using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>The chat encryption keys of ChatEncryptionController and its repository as the program builds it.</summary>
public class ChatEncryptionJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public ChatEncryptionJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// GetPublicKeys answers, per asked jid, the newest key of each active device (the jids go to PostgreSQL as an
    /// array); one key is read back by its uuid (GetPublicKey).
    /// </summary>
    [Fact]
    public async Task PublicKeysAreAnsweredPerJidAndReadBackByUuid()
    {
        var client = new SignedInClient(_factory);
        var jid = client.Name + "@keys.test";
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"INSERT INTO public.""Devices"" (""UserId"", ""Status"", ""DeviceUid"") VALUES (:id, 1, :on), (:id, 0, :off)",
                new { id = client.UserId, on = client.Name + "-on", off = client.Name + "-off" });
            connection.Execute(@"INSERT INTO public.""PublicKeyStorage"" (""Jid"", ""DeviceId"", ""PublicKey"", ""PublicKeyUUID"", ""DateTime"")
                VALUES (:jid, :on, 'old', :old, now() - interval '1 day'), (:jid, :on, 'new', :now, now()), (:jid, :off, 'off', :off, now())",
                new { jid, on = client.Name + "-on", off = client.Name + "-off", old = client.Name + "-old", now = client.Name + "-new" });
        }

        var (status, body) = await client.SendAsync(HttpMethod.Post, "/api/v2/ChatEncryption/GetPublicKeys",
            $"{{\"Jids\":[\"{jid.ToUpperInvariant()}\",\"nobody-{client.Name}@keys.test\"]}}");
        Assert.True(status == 200, status + " " + body);
        var keys = JObject.Parse(body);
        Assert.Equal(new[] { jid }, keys.Properties().Select(x => x.Name));
        var key = Assert.Single(keys[jid]!);
        Assert.Equal(("new", client.Name + "-new"), ((string)key["publicKey"], (string)key["publicKeyUuid"]));

        var stored = _factory.Services.GetRequiredService<IChatEncryptionRepository>().GetPublicKey(jid, client.Name + "-old");
        Assert.Equal(("old", client.Name + "-on"), (stored.PublicKey, stored.DeviceId));
    }

    /// <summary>
    /// A session key registered for the user's public key (RegisterSymKeys, its rows going to PostgreSQL as arrays) is
    /// answered by its uuid (GetSymKey) and as the user's active key for that public key (GetActiveSymKey).
    /// </summary>
    [Fact]
    public async Task SessionKeyRegisteredForAPublicKeyIsReadBack()
    {
        var client = new SignedInClient(_factory);
        var jid = client.Name + "@keys.test";
        var publicKeyUuid = Guid.NewGuid();
        var (status, body) = await client.SendAsync(HttpMethod.Post, "/api/v2/ChatEncryption/RegisterSymKeys",
            $"{{\"Jid\":\"{jid}\",\"SymKeys\":[{{\"PublicKeyUuid\":\"{publicKeyUuid}\",\"SymKeyValue\":\"sym-{client.Name}\"}}]}}");
        Assert.True(status == 200, status + " " + body);
        var symKeyUuid = (string)JObject.Parse(body)["symKeyUuid"];

        foreach (var route in new[] { "GetSymKey", "GetActiveSymKey" })
        {
            (status, body) = await client.SendAsync(HttpMethod.Post, "/api/v2/ChatEncryption/" + route,
                $"{{\"Jid\":\"{jid}\",\"PublicKeyUuid\":\"{publicKeyUuid}\",\"SymKeyUuid\":\"{symKeyUuid}\"}}");
            Assert.True(status == 200, route + " " + status + " " + body);
            var key = JObject.Parse(body);
            Assert.Equal((symKeyUuid, "sym-" + client.Name, jid), ((string)key["symKeyUuid"], (string)key["symKeyValue"], (string)key["jid"]));
        }
    }
}
