using System.Text;
using Dapper;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// A new active user of customer 1 with a contact row, as a registered user has, and a live token; or the owner of a
/// registered company (RegisterOwnerAsync).
/// </summary>
public sealed class SignedInClient
{
    public long UserId { get; }
    public string Token { get; }
    public string Name { get; }
    private readonly HttpClient _client;

    /// <summary>
    /// The administrator and super user roles of customer 1, made once before the first host is built (HostFactory):
    /// a host reads all roles once (RoleService) and does not see a role row added behind it for 45 s, and two test
    /// classes adding it at once would make it twice.
    /// </summary>
    public static void EnsureRoles() => _ = Roles.Value;

    private static readonly Lazy<bool> Roles = new(() =>
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        foreach (var role in new[] { RoleType.Admin, RoleType.SuperUser })
        {
            InsertRole(connection, role);
        }

        return true;
    });

    private static void InsertRole(System.Data.IDbConnection connection, RoleType role) =>
        connection.Execute(
            @"INSERT INTO public.""Roles"" (""CustomerId"", ""Type"", ""Name"")
              SELECT 1, :type, :name WHERE NOT EXISTS (SELECT 1 FROM public.""Roles"" WHERE ""CustomerId"" = 1 AND ""Type"" = :type)",
            new { type = (int)role, name = role.ToString() });

    public SignedInClient(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> factory, RoleType? role = null)
    {
        Token = Guid.NewGuid().ToString();
        Name = "job-test-" + Token[..8];
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            var contactId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Contacts"" (""FullName"", ""FirstName"", ""Email"", ""Login"", ""Type"", ""Uid"")
                  VALUES (:name, :name, :email, :name, 0, :uid) RETURNING ""Id""",
                new { name = Name, email = Name + "@example.test", uid = Guid.NewGuid() });
            UserId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Users"" (""CustomerId"", ""Uid"", ""Status"", ""Name"", ""Login"", ""Type"", ""ContactId"")
                  VALUES (1, :uid, :status, :name, :name, 0, :contactId) RETURNING ""Id""",
                new { uid = Guid.NewGuid(), status = (int)UserStatus.Active, name = Name, contactId });
            connection.Execute(
                @"INSERT INTO public.""AccessTokens"" (""UserId"", ""Token"", ""Status"", ""ApplicationId"", ""ExpiredAt"", ""Source"")
                  VALUES (:userId, :token, :status, 1, :expiredAt, 0)",
                new { userId = UserId, token = Token, status = (int)AccessTokenStatus.Active, expiredAt = DateTime.UtcNow.AddHours(1) });
            if (role != null)
            {
                EnsureRoles();
                InsertRole(connection, role.Value);
                connection.Execute(
                    @"INSERT INTO public.""RoleUserRelations"" (""UserId"", ""RoleId"")
                      SELECT :userId, ""Id"" FROM public.""Roles"" WHERE ""CustomerId"" = 1 AND ""Type"" = :type ORDER BY ""Id"" LIMIT 1",
                    new { userId = UserId, type = (int)role });
            }
        }
        _client = factory.CreateClient();
    }

    /// <summary>A user signed in with Basic, his e-mail and the owners' password (RegisterOwnerAsync, AddUserAsync).</summary>
    public SignedInClient(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> factory, long userId, string email)
    {
        UserId = userId;
        Name = email;
        Token = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + OwnerPassword));
        _client = factory.CreateClient();
    }

    /// <summary>
    /// The owner of a company registered by RegisterCompanyAsync, whose requests are signed in with Basic (his e-mail and
    /// password, sent as Token); answers him and the customer's id.
    /// </summary>
    public static async Task<(SignedInClient Owner, int CustomerId)> RegisterOwnerAsync(
        Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> factory)
    {
        using var client = factory.CreateClient();
        var (email, ownerId, customerId) = await RegisterCompanyAsync(client);
        return (new SignedInClient(factory, ownerId, email), customerId);
    }

    /// <summary>A folder of the user's own (roots are copied from patterns, so the test makes one directly).</summary>
    public long CreateFolder()
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.ExecuteScalar<long>(
            @"INSERT INTO public.""DocumentDirectories"" (""Name"", ""Type"", ""CustomerId"", ""OwnerId"", ""AuthorId"", ""Size"")
              VALUES (:name, :type, 1, :userId, :userId, 0) RETURNING ""Id""",
            new { name = "folder-" + Name, type = (int)DirectoryType.MyDocument, userId = UserId });
    }

    public async Task<(int Status, string Body)> SendAsync(HttpMethod method, string url, string json = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (json != null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        request.Headers.TryAddWithoutValidation("Authorization", Token);
        using var response = await _client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>A text file uploaded into the folder (POST /api/v1/Documents/Upload); answers the new document's id.</summary>
    public async Task<long> UploadAsync(long folderId, string name, string text)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(text, Encoding.UTF8, "text/plain"), "File", name);
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
        request.Headers.TryAddWithoutValidation("Authorization", Token);
        using var response = await _client.SendAsync(request);
        return (long)Xunit.Assert.Single(Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync())))["id"];
    }

    /// <summary>The password of the owners that RegisterCompanyAsync registers.</summary>
    public const string OwnerPassword = "Owner-pass1";

    /// <summary>
    /// A company registered the README's way with a unique name and owner e-mail (the address's form, {0} a unique tag);
    /// answers the owner's e-mail and id and the customer's id.
    /// </summary>
    public static async Task<(string Email, long OwnerId, int CustomerId)> RegisterCompanyAsync(HttpClient client,
        string address = "owner-{0}@example.test")
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var email = string.Format(address, tag);
        using var response = await client.PostAsync("/api/v2/Customer/Register", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            company = "Bakery " + tag,
            owner = new { email, password = OwnerPassword, firstName = "Olga", surname = "Owner" }
        }), Encoding.UTF8, "application/json"));
        var customer = Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync()));
        return (email, (long)customer["owner"]["id"], (int)customer["id"]);
    }

    /// <summary>A request signed in with Basic, as an owner that RegisterCompanyAsync registers or a user he added.</summary>
    public static async Task<(int Status, string Body)> SendBasicAsync(HttpClient client, HttpMethod method, string url,
        string email, string password = OwnerPassword, string json = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (json != null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password)));
        using var response = await client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A user that the owner of a registered company adds with POST /api/v2/Profile/Add, in the roles given ({id}); answers
    /// his e-mail and id.
    /// </summary>
    public static async Task<(string Email, long Id)> AddUserAsync(HttpClient client, string owner, int customerId, string password,
        string surname = "User", object[] roles = null)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var quotaId = connection.ExecuteScalar<long>(
            @"SELECT ""Id"" FROM public.""UserQuotas"" WHERE ""CustomerId"" = :customerId AND ""IsDefault"" LIMIT 1", new { customerId });
        var email = "mel-" + Guid.NewGuid().ToString("N")[..8] + "@example.test";
        var user = Parse(await SendBasicAsync(client, HttpMethod.Post, "/api/v2/Profile/Add", owner, json: Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            password,
            generalInformation = new
            {
                firstName = "Mel", surname, email, login = email, customer = new { id = customerId }, roles = roles ?? Array.Empty<object>(), status = 1
            },
            dataStorageQuota = new { id = quotaId }
        })));
        return (email, (long)user["userId"]);
    }

    /// <summary>The body of a response that must be 200, as JSON.</summary>
    public static Newtonsoft.Json.Linq.JToken Parse((int Status, string Body) response)
    {
        Xunit.Assert.True(response.Status == 200, response.Status + " " + response.Body);
        return Newtonsoft.Json.Linq.JToken.Parse(response.Body);
    }
}
