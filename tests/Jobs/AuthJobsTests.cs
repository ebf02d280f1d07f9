using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using MailKit.Search;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Email;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Through the started program: the sign-in routes of the v2 AuthController and the password link of the v2
/// ConfirmController, as the owner of a company registered the README's way.
/// </summary>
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
        var (email, _, _) = await RegisterCompanyAsync(client);

        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });
        Assert.True(status == 200, status + " " + body);
        var (userStatus, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Token(body));
        Assert.True(userStatus == 200, userStatus + " " + user);
        Assert.Equal(email, (string)JToken.Parse(user)["email"]);

        Assert.Equal(401, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = "Wrong-pass1" })).Status);
    }

    /// <summary>
    /// An owner whose login is a phone number, stored normalized (79XXXXXXXXX), signs in with POST /api/v2/Auth/Login
    /// writing it as "+7 (9XX) XXX-XX-XX": the lookup normalized the number without looking it up again and answered 401.
    /// </summary>
    [Fact]
    public async Task PhoneLoginWrittenWithBracketsAndDashesSignsIn()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (_, ownerId, _) = await RegisterCompanyAsync(client);
        var digits = Random.Shared.NextInt64(100_000_000, 1_000_000_000).ToString();
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"UPDATE public.""Users"" SET ""Login"" = :login WHERE ""Id"" = :ownerId", new { login = "79" + digits, ownerId });
        }

        var phone = $"+7 (9{digits[..2]}) {digits[2..5]}-{digits[5..7]}-{digits[7..]}";
        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = phone, password = OwnerPassword });
        Assert.True(status == 200, status + " " + body);
    }

    /// <summary>
    /// POST /api/v2/Auth/ChangePassword with a matching confirmation: the owner then signs in with the new password
    /// only, the old one is refused with 401.
    /// </summary>
    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneIsRefused()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, ownerId, _) = await RegisterCompanyAsync(client);
        var (_, login) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });

        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/ChangePassword", Token(login),
            new { userId = ownerId, newPassword = "Owner-pass2", confirmPassword = "Owner-pass2" });
        Assert.True(status == 200, status + " " + body);

        Assert.Equal(200, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = "Owner-pass2" })).Status);
        Assert.Equal(401, (await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword })).Status);
    }

    /// <summary>
    /// An owner whose address is a local mailbox (bob+tag) asks for a new password (Auth/Forgot); the mail with the
    /// link (sql/030) reaches the mailbox, the link opened signed out answers the Changed text and mails the new
    /// password, with which the owner signs in; the same link again answers the CodeNotFound text.
    /// </summary>
    [Fact]
    public async Task ForgotLinkFromTheMailSetsTheMailedPassword()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, _, _) = await RegisterCompanyAsync(client, "bob+{0}@storage.local");
        var (status, body) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Forgot", null, new { login = email });
        Assert.True(status == 200, status + " " + body);

        var link = Regex.Match(await MailText(email, "Password reset"), @"http\S+code=[0-9A-F]+").Value;
        var path = new Uri(link).PathAndQuery;
        Assert.Equal("Your password is changed.", await client.GetStringAsync(path));

        var password = Regex.Match(await MailText(email, "Your new password"), "password: ([0-9a-f]{16})").Groups[1].Value;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/User")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password))) }
        };
        using var signedIn = await client.SendAsync(request);
        Assert.Equal(200, (int)signedIn.StatusCode);
        Assert.Equal("The password reset code is not valid or has already been used.", await client.GetStringAsync(path));
    }

    /// <summary>
    /// The code that Auth/SendCode stores for a free address is taken by Auth/CheckCode, which registers the user: it was
    /// refused as "Bad code confirm phone" while a new code's CheckCodes."Attempts" was NULL (sql/031_check_codes_attempts).
    /// </summary>
    [Fact]
    public async Task CodeSentForAFreeAddressRegistersTheUser()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var deviceId = Guid.NewGuid().ToString("N")[..8];
        var email = "bob+code-" + deviceId + "@storage.local";
        var sent = Parse(await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/SendCode", null, new { email, deviceId }));
        Assert.Equal("SendCode_EmailSend", (string)sent["response"]["value"]);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var code = connection.ExecuteScalar<string>(@"SELECT ""Code"" FROM public.""CheckCodes"" WHERE ""DeviceUid"" = :deviceId", new { deviceId });

        var registered = Parse(await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/CheckCode", null,
            new { email, deviceId, code, userPassword = "Code-pass12" }));
        Assert.Equal("NewUser", (string)registered["response"]["value"]["state"]);
        Assert.Equal(email, (string)registered["response"]["value"]["user"]["email"]);
    }

    /// <summary>A user that Auth/CheckCode registers by e-mail alone has no phone number (his login is not taken for one).</summary>
    [Fact]
    public async Task UserRegisteredByCodeForAnAddressHasNoPhone()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var deviceId = Guid.NewGuid().ToString("N")[..8];
        var email = "bob+phone-" + deviceId + "@storage.local";
        Parse(await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/SendCode", null, new { email, deviceId }));
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var code = connection.ExecuteScalar<string>(@"SELECT ""Code"" FROM public.""CheckCodes"" WHERE ""DeviceUid"" = :deviceId", new { deviceId });

        var registered = Parse(await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/CheckCode", null,
            new { email, deviceId, code, userPassword = "Code-pass12" }));
        Assert.Null((string)registered["response"]["value"]["user"]["phoneNumber"]);
    }

    /// <summary>
    /// POST /api/v2/Auth/AddUser by the owner with a chosen login registers the user under that login, not his e-mail.
    /// </summary>
    [Fact]
    public async Task UserAddedWithAChosenLoginKeepsIt()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, _, _) = await RegisterCompanyAsync(client);
        var (_, login) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });
        var chosen = "kim-" + Guid.NewGuid().ToString("N")[..8];

        var added = Parse(await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/AddUser", Token(login),
            new { login = chosen, email = chosen + "@example.test", userPassword = "Kim-pass12" }));
        Assert.Equal(chosen, (string)added["response"]["value"]["login"]);
    }

    /// <summary>
    /// The owner signs in twice and then refreshes the older sign-in's token: GET /api/v2/UserInfo/Common answers the
    /// later sign-in as his last visit (the token of the rotation, the newest row, carries the older sign-in's time).
    /// </summary>
    [Fact]
    public async Task LastVisitIsTheLatestSignInAfterAnOlderOneIsRefreshed()
    {
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var (email, ownerId, _) = await RegisterCompanyAsync(client);
        var (_, first) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });
        var (_, second) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Login", null, new { login = email, password = OwnerPassword });
        DateTime secondAt;
        string device;
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            secondAt = connection.ExecuteScalar<DateTime>(@"SELECT ""Timestamp"" FROM public.""AccessTokens"" WHERE ""Token"" = :token", new { token = Token(second) });
            device = connection.ExecuteScalar<string>(@"SELECT d.""DeviceUid"" FROM public.""AccessTokens"" t JOIN public.""Devices"" d ON d.""Id"" = t.""DeviceId"" WHERE t.""Token"" = :token",
                new { token = Token(first) });
        }

        var (_, refreshed) = await SendAsync(client, HttpMethod.Post, "/api/v2/Auth/Refresh", null,
            new { token = Token(first), refreshToken = (string)JToken.Parse(first)["response"]["value"]["tokens"]["refreshToken"], deviceId = device });
        Assert.NotNull(JToken.Parse(refreshed)["response"]["value"]["tokens"]?["authToken"]);

        var info = JToken.Parse((await SendAsync(client, HttpMethod.Get, "/api/v2/UserInfo/Common?userId=" + ownerId, Token(second))).Body);
        Assert.Equal(secondAt, (DateTime)info["additionalInformation"]["lastVisit"]);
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

    /// <summary>The text of the mail to that address with that subject in bob's inbox.</summary>
    private static async Task<string> MailText(string to, string subject) =>
        (await LocalMailboxes.WaitForMailAsync("bob", SearchQuery.ToContains(to).And(SearchQuery.SubjectContains(subject))))?.TextBody
        ?? throw new TimeoutException("no mail '" + subject + "' to " + to);
}
