using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs 9 and 13 against the local slapd of scripts/ldap-setup.sh (ldap://127.0.0.1:389): a customer's LDAP settings,
/// stored by the host's customer settings service, let a directory user sign in through the authentication handler.
/// </summary>
public class LdapJobsTests : IClassFixture<HostFactory>
{
    private const string UsersDn = "ou=users,dc=storage,dc=local";
    private readonly HostFactory _factory;

    public LdapJobsTests(HostFactory factory) => _factory = factory;

    private static LdapConnection AdminConnection()
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 389))
        {
            AuthType = AuthType.Basic,
            Timeout = TimeSpan.FromSeconds(10),
        };
        connection.SessionOptions.ProtocolVersion = 3;
        connection.Bind(new NetworkCredential("cn=admin,dc=storage,dc=local", "admin-password"));
        return connection;
    }

    /// <summary>
    /// A directory user unknown to the server signs in with Basic (its DN and password): it is registered in the
    /// customer whose LDAP is on, with the mail of its directory entry, and then signs in; a wrong password is refused.
    /// </summary>
    [Fact]
    public async Task DirectoryUserSignsInFirstTimeWithItsEntryAndWrongPasswordIsRefused()
    {
        var uid = "ldap-" + Guid.NewGuid().ToString("N")[..10];
        var dn = "uid=" + uid + "," + UsersDn;
        using var directory = AdminConnection();
        directory.SendRequest(new AddRequest(dn,
            new DirectoryAttribute("objectClass", "inetOrgPerson"), new DirectoryAttribute("uid", uid),
            new DirectoryAttribute("cn", "Erin " + uid), new DirectoryAttribute("sn", "Directory"),
            new DirectoryAttribute("givenName", "Erin"), new DirectoryAttribute("mail", uid + "@storage.local"),
            new DirectoryAttribute("userPassword", uid + "-password")));

        var customer = _factory.Services.GetRequiredService<ICustomerRepository>()
            .Add(new Customer { Title = uid, Company = uid });
        var settingsService = _factory.Services.GetRequiredService<ICustomerSettingsService>();
        var settings = settingsService.Get(customer.Id);
        settings.Ldap = new LdapSettingsModel
        {
            Enabled = true, Server = "127.0.0.1", Port = 389, DN = UsersDn, AccountFilter = "entryDN",
            Login = "cn=admin,dc=storage,dc=local", Password = "admin-password",
            Mapping = new LdapFieldsMappingModel { UId = "entryUUID", Login = "uid", FirstName = "givenName", SecondName = "sn", Email = "mail" },
        };
        settingsService.Save(customer.Id, settings);
        try
        {
            var client = _factory.CreateClient();
            async Task<(HttpStatusCode Status, string Body)> GetUser(string password)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/User");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(dn + ":" + password)));
                using var response = await client.SendAsync(request).WaitAsync(TimeSpan.FromSeconds(60));
                return (response.StatusCode, await response.Content.ReadAsStringAsync());
            }

            // The first sign-in registers the directory user (in the customer whose LDAP is on) and answers as them.
            var signedIn = await GetUser(uid + "-password");
            Assert.True(signedIn.Status == HttpStatusCode.OK, signedIn.Status + " " + signedIn.Body);
            var user = JToken.Parse(signedIn.Body);
            Assert.Equal(uid, (string)user["login"]);
            Assert.Equal(uid + "@storage.local", (string)user["email"]);
            using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
            {
                var row = connection.QuerySingle<(int CustomerId, int Type, string Email)>(
                    @"SELECT u.""CustomerId"", u.""Type"", c.""Email"" FROM public.""Users"" u
                      JOIN public.""Contacts"" c ON c.""Id"" = u.""ContactId"" WHERE u.""Login"" = :uid", new { uid });
                Assert.Equal(customer.Id, row.CustomerId);
                Assert.Equal((int)Storage.Server.Contracts.Chat.V2.Users.UserType.LDAP, row.Type);
                Assert.Equal(uid + "@storage.local", row.Email);
            }

            Assert.Equal(HttpStatusCode.Unauthorized, (await GetUser("wrong-password")).Status);
        }
        finally
        {
            // Only one customer may have LDAP on for a first-time sign-in without a customer code.
            settings = settingsService.Get(customer.Id);
            settings.Ldap.Enabled = false;
            settingsService.Save(customer.Id, settings);
            directory.SendRequest(new DeleteRequest(dn));
        }
    }

    /// <summary>
    /// The owner saves his company's LDAP settings with LDAP off (POST /api/v2/Customer/settings, type 5): the company
    /// keeps the default sign-in type, not LDAP.
    /// </summary>
    [Fact]
    public async Task LdapSettingsSavedOffLeaveTheCompanyOnDefaultSignIn()
    {
        using var client = _factory.CreateClient();
        var (owner, _, customerId) = await SignedInClient.RegisterCompanyAsync(client);
        var (status, body) = await SignedInClient.SendBasicAsync(client, HttpMethod.Post, "/api/v2/Customer/settings", owner,
            json: Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                customerId, type = 5, settings = new { ldap = new { enabled = false, server = "127.0.0.1", port = 389, dn = UsersDn } },
            }));
        Assert.True(status == 200, status + " " + body);

        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        Assert.Equal((int)CustomerAuthType.Default,
            connection.ExecuteScalar<int?>(@"SELECT ""AuthType"" FROM public.""Customers"" WHERE ""Id"" = :customerId", new { customerId }));
    }
}

