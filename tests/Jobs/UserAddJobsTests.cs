using System.Net.Http.Headers;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Job 9 through the started program: an administrator adds a user with the v2 ProfileController.</summary>
public class UserAddJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public UserAddJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Job 9: the owner of a registered company adds a user with a password (POST /api/v2/Profile/Add); the call answers
    /// 200 (the confirmation mail's templates ship in sql/028) and the new user signs in with that password, which
    /// LocalProfileService hands on to RegistrationService instead of a random one.
    /// </summary>
    [Fact]
    public async Task OwnerAddsUserWhoSignsInWithThePasswordGiven()
    {
        using var client = _factory.CreateClient();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var owner = "owner-" + tag + "@example.test";
        var (_, customer) = await SendAsync(client, HttpMethod.Post, "/api/v2/Customer/Register", null, JsonConvert.SerializeObject(new
        {
            company = "Workshop " + tag,
            owner = new { email = owner, password = "Owner-pass1", firstName = "Olga", surname = "Owner" }
        }));
        var customerId = (int)customer["id"];
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var quotaId = connection.ExecuteScalar<long>(
            @"SELECT ""Id"" FROM public.""UserQuotas"" WHERE ""CustomerId"" = :customerId AND ""IsDefault"" LIMIT 1", new { customerId });

        var email = "uma-" + tag + "@example.test";
        var (status, _) = await SendAsync(client, HttpMethod.Post, "/api/v2/Profile/Add", Basic(owner, "Owner-pass1"), JsonConvert.SerializeObject(new
        {
            password = "Uma-pass12",
            generalInformation = new
            {
                firstName = "Uma", surname = "User", email, login = "uma-" + tag, customer = new { id = customerId }, roles = Array.Empty<object>(), status = 1
            },
            dataStorageQuota = new { id = quotaId }
        }));
        Assert.Equal(200, status);

        var (_, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Basic(email, "Uma-pass12"));
        Assert.Equal(email, (string)user["email"]);
        Assert.Equal(customerId, (int)Assert.Single(user["roles"])["customerId"]);
    }

    private static AuthenticationHeaderValue Basic(string login, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));

    private static async Task<(int Status, JToken Body)> SendAsync(HttpClient client, HttpMethod method, string url,
        AuthenticationHeaderValue auth, string json = null)
    {
        using var request = new HttpRequestMessage(method, url) { Headers = { Authorization = auth } };
        if (json != null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
        return ((int)response.StatusCode, JToken.Parse(body));
    }
}
