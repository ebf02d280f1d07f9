using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Issue 51 through the started program: the sign-in routes of the v2 AuthController, as a registered owner.</summary>
public class AuthJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public AuthJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// POST /api/v2/Auth/Login with the right password answers tokens whose access token, sent as the Authorization
    /// header, signs GET /api/v1/User in; a wrong password is refused with 401.
    /// </summary>
    [Fact]
    public async Task OwnerSignsInAndTheTokenSignsTheNextRequestIn()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, _) = await RegisterAsync(client);

        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });
        Assert.True(status == 200, status + " " + body);
        var (userStatus, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Token(body));
        Assert.True(userStatus == 200, userStatus + " " + user);
        Assert.Equal(email, (string)JToken.Parse(user)["email"]);

        Assert.Equal(401, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = "Wrong-pass1" })).Status);
    }

    /// <summary>
    /// POST /api/v2/Auth/ChangePassword with a matching confirmation: the owner then signs in with the new password
    /// only, the old one is refused with 401.
    /// </summary>
    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneIsRefused()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, ownerId) = await RegisterAsync(client);
        var (_, login) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });

        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/ChangePassword", Token(login),
            new { userId = ownerId, newPassword = "Owner-pass2", confirmPassword = "Owner-pass2" });
        Assert.True(status == 200, status + " " + body);

        Assert.Equal(200, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = "Owner-pass2" })).Status);
        Assert.Equal(401, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword })).Status);
    }

    private const string OwnerPassword = "Owner-pass1";

    /// <summary>A company registered the README's way with a unique name and owner e-mail; answers the owner's e-mail and id.</summary>
    private static async Task<(string Email, long OwnerId)> RegisterAsync(HttpClient client)
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var email = "owner-" + tag + "@example.test";
        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Customer/Register", null, new
        {
            company = "Bakery " + tag,
            owner = new { email, password = OwnerPassword, firstName = "Olga", surname = "Owner" }
        });
        Assert.True(status == 200, status + " " + body);
        return (email, (long)JToken.Parse(body)["owner"]["id"]);
    }

    /// <summary>The access token of a Login answer.</summary>
    private static string Token(string login) => (string)JToken.Parse(login)["response"]["value"]["tokens"]["authToken"];

    private static async Task<(int Status, string Body)> SendAsync(HttpClient client, HttpMethod method, string url, string token, object json = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (token != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", token);
        }
        if (json != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
        }
        using var response = await client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }
}
