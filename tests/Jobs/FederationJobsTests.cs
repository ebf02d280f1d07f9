using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>Job 13: federation, as the owner of a registered company sets it up, through the program.</summary>
public class FederationJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public FederationJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A user changed again is fed to the company's peer server with a higher version than his change before, so the
    /// peer, which applies only a higher version, takes it (the versions started NULL and stayed so).
    /// </summary>
    [Fact]
    public async Task ChangedUserIsFedWithAHigherVersion()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var key = "key-" + Guid.NewGuid().ToString("N");
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Federation/Servers?customerId=" + customerId,
            "{\"name\":\"peer\",\"endpoint\":\"https://localhost:5999\",\"serviceKey\":\"" + key + "\",\"state\":0}"));
        Assert.Equal(200, (await owner.SendAsync(HttpMethod.Put, "/api/v1/Federation/Self?customerId=" + customerId, "{}")).Status);

        async Task<long> RenameAndReadVersionAsync(string firstName)
        {
            Assert.Equal(200, (await owner.SendAsync(HttpMethod.Post, "/api/v1/Profile/Update",
                "{\"firstName\":\"" + firstName + "\",\"surname\":\"Owner\"}")).Status);
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/federation/changes?sinceId=0&limit=1000");
            request.Headers.Add("X-Federation-Key", key);
            using var response = await _factory.CreateClient().SendAsync(request);
            var feed = Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync()));
            return (long)feed["items"]!.Last(x => (long)x["entityId"] == owner.UserId && (int)x["entityType"] == 1)["version"];
        }

        var before = await RenameAndReadVersionAsync("Olga");
        Assert.True(await RenameAndReadVersionAsync("Olya") > before);
    }

    /// <summary>A peer's exchange file imported by the owner (POST Import): the peer and its OAuth client.</summary>
    private static async Task<(Guid Uid, string Key, string Endpoint)> ImportPeerAsync(SignedInClient owner, int customerId)
    {
        var uid = Guid.NewGuid();
        var key = "key-" + uid.ToString("N");
        var endpoint = "https://peer-" + uid.ToString("N")[..8] + ".example.test";
        Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Federation/Import?customerId=" + customerId,
            "{\"uid\":\"" + uid + "\",\"endpoint\":\"" + endpoint + "\",\"serviceKey\":\"" + key + "\",\"oAuthClientSecret\":\"s-" + key + "\"}"));
        return (uid, key, endpoint);
    }

    /// <summary>A peer registers its OAuth client under the client id this server keeps for it, not under another peer's.</summary>
    [Fact]
    public async Task PeerRegistersOnlyItsOwnOAuthClient()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var first = await ImportPeerAsync(owner, customerId);
        var second = await ImportPeerAsync(owner, customerId);

        async Task<int> RegisterAsync(Guid clientId)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/federation/register-oauth-client")
            {
                Content = new StringContent("{\"clientId\":\"" + clientId + "\",\"clientSecret\":\"new-secret\",\"redirectUri\":\"" +
                    first.Endpoint + "/api/federation/oauth/callback\"}", System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("X-Federation-Key", first.Key);
            using var response = await _factory.CreateClient().SendAsync(request);
            return (int)response.StatusCode;
        }

        Assert.Equal(200, await RegisterAsync(first.Uid));
        Assert.Equal(403, await RegisterAsync(second.Uid));
    }

    /// <summary>A peer's user signing in here gets his code sent to that peer's callback only, not to another host's.</summary>
    [Fact]
    public async Task AuthorizationCodeGoesOnlyToThePeersCallback()
    {
        var (owner, customerId) = await RegisterOwnerAsync(_factory);
        var peer = await ImportPeerAsync(owner, customerId);

        async Task<int> AuthorizeAsync(string host) => (await owner.SendAsync(HttpMethod.Get,
            $"/api/v1/OAuth20/authorize?client_id={peer.Uid}&response_type=code&state=s&redirect_uri=" +
            Uri.EscapeDataString(host + "/api/federation/oauth/callback"))).Status;

        Assert.Equal(200, await AuthorizeAsync(peer.Endpoint));
        Assert.Equal(400, await AuthorizeAsync("https://elsewhere.example.test"));
    }
}
