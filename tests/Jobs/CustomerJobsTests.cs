using System.Net.Http.Headers;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>Job 11 through the started program: the v2 CustomerController and LocalCustomerService on PostgreSQL.</summary>
public class CustomerJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public CustomerJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Job 11: an administrator switches the folder structure setting of its customer and reads the new value back
    /// in the customer's extended card; a user without rights is refused by the permission resolver (406).
    /// </summary>
    [Fact]
    public async Task AdministratorSavesCustomerSettingAndPlainUserIsRefused()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var before = await admin.SendAsync(HttpMethod.Get, "/api/v2/Customer?id=1&extended=true");
        Assert.True(before.Status == 200, before.Status + " " + before.Body);
        var wanted = !((bool?)JToken.Parse(before.Body)["settings"]?["showFolderStructureOnNavigation"] ?? false);

        var body = "{\"customerId\":1,\"type\":15,\"settings\":{\"showFolderStructureOnNavigation\":" + (wanted ? "true" : "false") + "}}";
        var save = await admin.SendAsync(HttpMethod.Post, "/api/v2/Customer/settings", body);
        Assert.True(save.Status == 200, save.Status + " " + save.Body);

        var after = await admin.SendAsync(HttpMethod.Get, "/api/v2/Customer?id=1&extended=true");
        Assert.True(after.Status == 200, after.Status + " " + after.Body);
        var card = JToken.Parse(after.Body);
        Assert.Equal(1, (int)card["id"]);
        Assert.Equal(wanted, (bool)card["settings"]["showFolderStructureOnNavigation"]);

        var plain = new SignedInClient(_factory);
        var refused = await plain.SendAsync(HttpMethod.Post, "/api/v2/Customer/settings", body);
        Assert.Equal(406, refused.Status);
    }

    /// <summary>
    /// Job 11: the anonymous company registration, let on by the CanRegisterCustomer setting (sql/018), refuses a
    /// company without a name with RegistrationService's EmptyCustomerName.
    /// </summary>
    [Fact]
    public async Task RegistrationOfACompanyWithoutNameIsRefused()
    {
        using var client = _factory.CreateClient();
        var owner = new { email = "owner-" + Guid.NewGuid().ToString("N")[..8] + "@example.test", password = "Owner-pass1" };
        using var response = await client.PostAsync("/api/v2/Customer/Register", new StringContent(
            Newtonsoft.Json.JsonConvert.SerializeObject(new { company = " ", owner }), System.Text.Encoding.UTF8, "application/json"));
        var error = JToken.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(400, (int)response.StatusCode);
        Assert.Equal(51018, (int)error["AppErrorCode"]);
        Assert.Equal("EmptyCustomerName", (string)error["Message"]);
    }

    /// <summary>
    /// Job 9: the owner of a registered company edits the profile of a user he added (POST /api/v2/Profile/Update with
    /// the user's id and no roles): the user's contact takes the new first name and the owner's own contact keeps his.
    /// </summary>
    [Fact]
    public async Task OwnerEditsTheProfileOfAUserHeAdded()
    {
        using var client = _factory.CreateClient();
        var (owner, ownerId, customerId) = await RegisterCompanyAsync(client);
        var (_, userId) = await AddUserAsync(client, owner, customerId, "Vic-pass12");

        await SendAsync(client, HttpMethod.Post, "/api/v2/Profile/Update", Basic(owner),
            JsonConvert.SerializeObject(new { id = userId, firstName = "Renamed", surname = "User" }));

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        string FirstName(long id) => connection.ExecuteScalar<string>(
            @"SELECT c.""FirstName"" FROM public.""Users"" u JOIN public.""Contacts"" c ON c.""Id"" = u.""ContactId"" WHERE u.""Id"" = :id", new { id });
        Assert.Equal("Renamed", FirstName(userId));
        Assert.NotEqual("Renamed", FirstName(ownerId));
    }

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

    private static AuthenticationHeaderValue Basic(string email, string password = OwnerPassword) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password)));

    /// <summary>
    /// Job 9: the owner of a registered company adds a user with a password (POST /api/v2/Profile/Add); the call answers
    /// 200 (the confirmation mail's templates ship in sql/028) and the new user signs in with that password, which
    /// LocalProfileService hands on to RegistrationService instead of a random one.
    /// </summary>
    [Fact]
    public async Task OwnerAddsUserWhoSignsInWithThePasswordGiven()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var quotaId = connection.ExecuteScalar<long>(
            @"SELECT ""Id"" FROM public.""UserQuotas"" WHERE ""CustomerId"" = :customerId AND ""IsDefault"" LIMIT 1", new { customerId });

        var email = "uma-" + Guid.NewGuid().ToString("N")[..8] + "@example.test";
        await SendAsync(client, HttpMethod.Post, "/api/v2/Profile/Add", Basic(owner), JsonConvert.SerializeObject(new
        {
            password = "Uma-pass12",
            generalInformation = new
            {
                firstName = "Uma", surname = "User", email, login = email, customer = new { id = customerId }, roles = Array.Empty<object>(), status = 1
            },
            dataStorageQuota = new { id = quotaId }
        }));

        var (_, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Basic(email, "Uma-pass12"));
        Assert.Equal(email, (string)user["email"]);
        Assert.Equal(customerId, (int)Assert.Single(user["roles"])["customerId"]);
    }

    /// <summary>
    /// Job 9: the v1 add takes the user and password as a POST body too (POST /api/v1/Profile/Add), for clients that
    /// send no body with a GET, its only verb before, which answered a POST 405; the user signs in with that password.
    /// </summary>
    [Fact]
    public async Task OwnerAddsUserThroughV1WhoSignsInWithThePasswordGiven()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var email = "una-" + Guid.NewGuid().ToString("N")[..8] + "@example.test";

        await SendAsync(client, HttpMethod.Post, "/api/v1/Profile/Add", Basic(owner), JsonConvert.SerializeObject(new
        {
            password = "Una-pass12", user = new { firstName = "Una", surname = "User", email, roles = Array.Empty<object>() }
        }));

        var (_, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Basic(email, "Una-pass12"));
        Assert.Equal(customerId, (int)Assert.Single(user["roles"])["customerId"]);
    }

    /// <summary>
    /// Job 9: the owner imports two users from a CSV file into his group (api/v1/users/import: file/preview, then
    /// confirm with the column mapping), one naming it in the groups column with a blank role cell, the other in the role
    /// column with a blank groups cell; a blank cell reads as null, which the name lookup refused with 500.
    /// </summary>
    [Fact]
    public async Task OwnerImportsUsersFromCsvWithBlankRoleOrGroupsCells()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        var (_, group) = await SendAsync(client, HttpMethod.Post, "/api/v2/roles", Basic(owner),
            "{\"name\":\"Garden staff\",\"type\":0,\"customer\":{\"id\":" + customerId + "}}");
        var tag = Guid.NewGuid().ToString("N")[..8];
        var csv = "first_name,last_name,e-mail,пароль,роль,группы\n" +
                  $"Rowan,Tree,rowan-{tag}@example.test,Rowan-pass1,,Garden staff\nIvy,Green,ivy-{tag}@example.test,Ivy-pass11,Garden staff,\n";
        using var form = new MultipartFormDataContent
        {
            { new StringContent(customerId.ToString()), "CustomerId" },
            { new StringContent(csv, Encoding.UTF8, "text/csv"), "File", "users.csv" }
        };
        using var preview = new HttpRequestMessage(HttpMethod.Post, "/api/v1/users/import/file/preview")
        {
            Headers = { Authorization = Basic(owner) }, Content = form
        };
        using var response = await client.SendAsync(preview);
        var importId = (string)JToken.Parse(await response.Content.ReadAsStringAsync())["importId"];

        var fields = new[] { "firstName", "lastName", "email", "password", "role", "groups" };
        var (_, result) = await SendAsync(client, HttpMethod.Post, "/api/v1/users/import/confirm", Basic(owner),
            JsonConvert.SerializeObject(new
            {
                importId, customerId, mode = "file",
                settings = new { columnSeparator = "comma", textQualifier = "doubleQuote", encoding = "utf-8", firstRowContainsHeaders = true },
                mapping = fields.Select((field, index) => new { sourceColumnIndex = index, targetFieldCode = field })
            }));

        Assert.Equal(2, (int)result["createdCount"]);
        Assert.All(result["results"], row => Assert.Contains((long)group["id"], row["roles"].Select(x => (long)x["id"])));
    }

    /// <summary>
    /// Job 11 and 13: a company registered on the anonymous route gets its owner (the Admin role linked to the shipped
    /// system permission role, sql/024); the owner signs in with Basic at once and reads GET /api/v1/User with that
    /// role, makes a confidential OAuth client that allows the password grant, and signs in with grant_type=password.
    /// </summary>
    [Fact]
    public async Task RegisteredOwnerSignsInWithBasicAndThePasswordGrant()
    {
        using var client = _factory.CreateClient();
        var (email, _, customerId) = await RegisterCompanyAsync(client);

        var (_, user) = await SendAsync(client, HttpMethod.Get, "/api/v1/User", Basic(email));
        Assert.Equal(email, (string)user["email"]);
        var role = Assert.Single(user["roles"]);
        Assert.Equal((int)RoleType.Admin, (int)role["type"]);
        Assert.Equal(customerId, (int)role["customerId"]);
        Assert.NotNull((long?)role["permissionRoleId"]);

        var clientId = "owner-client-" + Guid.NewGuid().ToString("N")[..8];
        var (_, oauthClient) = await SendAsync(client, HttpMethod.Post, "/api/v1/OAuthClients", Basic(email),
            JsonConvert.SerializeObject(new { name = clientId, clientId, clientType = 0, allowPasswordGrant = true }));
        using var tokenResponse = await client.PostAsync("/api/v2/OAuth20/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = clientId, ["client_secret"] = (string)oauthClient["clientSecret"],
            ["user_name"] = email, ["password"] = OwnerPassword
        }));
        var token = JToken.Parse(await tokenResponse.Content.ReadAsStringAsync());
        Assert.True(tokenResponse.IsSuccessStatusCode, token.ToString());
        var (_, byToken) = await SendAsync(client, HttpMethod.Get, "/api/v1/User",
            new AuthenticationHeaderValue("Bearer", (string)token["access_token"]));
        Assert.Equal((long)user["id"], (long)byToken["id"]);
    }

    /// <summary>
    /// Job 9: the v1 profile list of a registered owner holds the users of the owner's customer only (the controller
    /// set the customer under a name the repository does not read, and every customer's users were listed).
    /// </summary>
    [Fact]
    public async Task OwnersProfileListV1HoldsItsCustomerOnly()
    {
        using var client = _factory.CreateClient();
        var (email, _, _) = await RegisterCompanyAsync(client);

        var (_, list) = await SendAsync(client, HttpMethod.Post, "/api/v1/Profile/Users", Basic(email), "{\"count\":10,\"offset\":0}");
        Assert.Equal(1, (int)list["totalCount"]);
        Assert.Equal(email, (string)Assert.Single(list["users"])["email"]);
    }

    /// <summary>
    /// Job 9: a registered owner renames himself through POST /api/v2/UserInfo/Update without sending a status; the new
    /// first name is saved and he stays active and signed in (a self edit took the request's status, 0, and disabled him).
    /// </summary>
    [Fact]
    public async Task OwnerRenamingHimselfThroughUserInfoStaysActive()
    {
        using var client = _factory.CreateClient();
        var (email, ownerId, _) = await RegisterCompanyAsync(client);

        var update = await SendBasicAsync(client, HttpMethod.Post, "/api/v2/UserInfo/Update", email,
            json: JsonConvert.SerializeObject(new { userId = ownerId, generalInformation = new { firstName = "Olia" } }));
        Assert.True(update.Status == 200, update.Status + " " + update.Body);

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal(((int)UserStatus.Active, "Olia"), connection.QuerySingle<(int, string)>(
            @"SELECT u.""Status"", c.""FirstName"" FROM public.""Users"" u JOIN public.""Contacts"" c ON c.""Id"" = u.""ContactId"" WHERE u.""Id"" = :ownerId",
            new { ownerId }));
        await SendAsync(client, HttpMethod.Get, "/api/v1/User", Basic(email));
    }

    /// <summary>
    /// Job 11: Settings/setssl reads every module address it rewrites; with them shipped (sql/025) a super user's call
    /// answers 200 instead of stopping on the first unset one (value=false leaves http addresses as they are).
    /// </summary>
    [Fact]
    public async Task SetSslFindsEveryModuleAddress()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var answer = await admin.SendAsync(HttpMethod.Get, "/api/v1/Settings/setssl?value=false");
        Assert.True(answer.Status == 200, answer.Status + " " + answer.Body);
    }

    /// <summary>
    /// Job 11: the owner of a registered company saves its time zone and culture (POST /api/v2/Customer/settings); the
    /// company keeps the alias that its registration gave it (the customer read back for the save had no Alias or
    /// Domain, and the update wrote them as null).
    /// </summary>
    [Fact]
    public async Task TimeZoneAndCultureSettingKeepsTheCompanyAlias()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await RegisterCompanyAsync(client);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        const string aliasSql = @"SELECT ""Alias"" FROM public.""Customers"" WHERE ""Id"" = :customerId";
        var alias = connection.ExecuteScalar<string>(aliasSql, new { customerId });
        Assert.False(string.IsNullOrEmpty(alias));
        var zoneId = connection.ExecuteScalar<long>(@"SELECT ""Id"" FROM public.""TimeZones"" WHERE ""Name"" = 'Europe/Berlin' AND ""Version"" = 1");

        await SendAsync(client, HttpMethod.Post, "/api/v2/Customer/settings", Basic(owner), JsonConvert.SerializeObject(new
        {
            customerId, type = 9, settings = new { timeZone = new { id = zoneId }, culture = "en-US" }
        }));

        Assert.Equal(alias, connection.ExecuteScalar<string>(aliasSql, new { customerId }));
    }

    /// <summary>
    /// Job 9: an administrator gives a user two positions, one under a supervisor with a name and one under a
    /// supervisor user without a contact (POST /api/v2/UserProfile), then searches the supervisor filter by name
    /// (POST /api/v2/Profile/Filters): only the named supervisor is found and counted.
    /// </summary>
    [Fact]
    public async Task SupervisorFilterSearchSkipsASupervisorWithoutName()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var boss = new SignedInClient(_factory);
        var clerk = new SignedInClient(_factory);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var nameless = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Users"" (""CustomerId"", ""Uid"", ""Status"", ""Name"", ""Login"", ""Type"")
              VALUES (1, :uid, :status, :name, :name, 0) RETURNING ""Id""",
            new { uid = Guid.NewGuid(), status = (int)UserStatus.Active, name = "no-contact-" + boss.Name });

        var saved = await admin.SendAsync(HttpMethod.Post, "/api/v2/UserProfile", JsonConvert.SerializeObject(new
        {
            type = 4,
            data = new
            {
                id = clerk.UserId,
                positions = new[]
                {
                    new { position = new { id = 0, name = "Clerk" }, director = new { id = boss.UserId } },
                    new { position = new { id = 0, name = "Porter" }, director = new { id = nameless } },
                },
            },
        }));
        Assert.True(saved.Status == 200, saved.Status + " " + saved.Body);

        var found = await admin.SendAsync(HttpMethod.Post, "/api/v2/Profile/Filters",
            JsonConvert.SerializeObject(new { type = 5, query = boss.Name, count = 10 }));
        Assert.True(found.Status == 200, found.Status + " " + found.Body);
        var body = JToken.Parse(found.Body);
        Assert.Equal(boss.UserId, (long)Assert.Single(body["filterItems"]!)["id"]);
        Assert.Equal(1, (int)body["totalCount"]);
    }
}
