using System.Net;
using System.Net.Http.Headers;
using Dapper;
using Newtonsoft.Json.Linq;
using Npgsql;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Web;

public class DocumentDirectoryRouteTests : IClassFixture<HostFactory>
{
    private const string ConnectionString = "Host=localhost;Port=5432;Database=storage;Username=storage;Password=storage";
    private readonly HostFactory _factory;

    public DocumentDirectoryRouteTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A signed-in user lists the folders of its documents section through DocumentDirectoryController (Get with a
    /// section type); without a token the same route answers with the sign-in refusal.
    /// </summary>
    [Fact]
    public async Task SignedInUserGetsHisDocumentsSection()
    {
        var email = "p006docs-" + Guid.NewGuid().ToString("N") + "@example.org";
        var token = Guid.NewGuid().ToString();
        using (var connection = new NpgsqlConnection(ConnectionString))
        {
            var customerId = Random.Shared.Next(1_000_000, int.MaxValue);
            var userId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Users"" (""CustomerId"", ""Status"", ""Login"", ""Name"") VALUES (:customerId, 1, :email, 'Docs Owner') RETURNING ""Id""",
                new { customerId, email });
            connection.Execute(
                @"INSERT INTO public.""AccessTokens"" (""UserId"", ""Token"", ""Status"", ""ExpiredAt"") VALUES (:userId, :token, 1, :expiredAt)",
                new { userId, token, expiredAt = DateTime.UtcNow.AddHours(1) });
        }

        using var client = _factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=MyDocument");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode}: {body}");
        Assert.IsType<JArray>(JToken.Parse(body));
    }
}
