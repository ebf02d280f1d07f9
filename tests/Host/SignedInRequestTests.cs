/*
 * Inserts a user and an active access token straight into PostgreSQL, then posts the same
 * saved-filter request through the started program, first without that token and then with it.
 */
using System.Net;
using System.Text;
using Dapper;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Host;

public class SignedInRequestTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public SignedInRequestTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// A request carrying a token of public."AccessTokens" is signed in by the 006 handler as that token's user and
    /// reaches the controller, which saves and answers the filter named in the request as owned by that user; the same
    /// request without a token is refused.
    /// </summary>
    [Fact]
    public async Task TokenSignsTheRequestInAsItsUser()
    {
        // Random per run; its first eight characters make the user login and the filter name
        // unique.
        var token = Guid.NewGuid().ToString();
        long userId;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            // An active user of customer 1; RETURNING gives its new Id for the owner check below.
            userId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Users"" (""CustomerId"", ""Uid"", ""Status"", ""Name"", ""Login"", ""Type"")
                  VALUES (1, :uid, :status, :name, :name, 0) RETURNING ""Id""",
                new { uid = Guid.NewGuid(), status = (int)UserStatus.Active, name = "host-test-" + token[..8] });
            // Expires an hour from now, so it is still valid while the test runs.
            connection.Execute(
                @"INSERT INTO public.""AccessTokens"" (""UserId"", ""Token"", ""Status"", ""ApplicationId"", ""ExpiredAt"", ""Source"")
                  VALUES (:userId, :token, :status, 1, :expiredAt, 0)",
                new { userId, token, status = (int)AccessTokenStatus.Active, expiredAt = DateTime.UtcNow.AddHours(1) });
        }

        using var client = _factory.CreateClient();
        var name = "Filter " + token[..8];
        var body = new StringContent("{\"name\":\"" + name + "\",\"query\":\"status:open\"}", Encoding.UTF8, "application/json");
        // No Authorization header here, so the answer must be 401.
        using var anonymous = await client.PostAsync("/api/v1/ProjectSavedFilters", body);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/ProjectSavedFilters")
        {
            Content = new StringContent("{\"name\":\"" + name + "\",\"query\":\"status:open\"}", Encoding.UTF8, "application/json"),
        };
        // The raw token is the whole header value, with no scheme, so it is added without the
        // header parser's checks.
        request.Headers.TryAddWithoutValidation("Authorization", token);
        using var response = await client.SendAsync(request);

        var text = await response.Content.ReadAsStringAsync();
        // The response text is the failure message, so a refusal shows the server's answer.
        Assert.True(response.StatusCode == HttpStatusCode.OK, text);
        var filter = JObject.Parse(text);
        Assert.Equal(name, (string)(filter["name"] ?? filter["Name"]));
        // The saved filter belongs to the user behind the token, as the body names no owner.
        Assert.Equal(userId, (long)(filter["ownerId"] ?? filter["OwnerId"]));
    }
}
