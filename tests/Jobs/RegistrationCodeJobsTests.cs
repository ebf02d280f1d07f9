using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>Issue 51 through the started program: the registration codes of api/v2/Auth (RegistrationManager, CodesRepository).</summary>
public class RegistrationCodeJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public RegistrationCodeJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// The code that Auth/SendCode stores for a free address is taken by Auth/CheckCode, which registers the user: it was
    /// refused as "Bad code confirm phone" while a new code's CheckCodes."Attempts" was NULL (sql/032_check_codes_attempts).
    /// </summary>
    [Fact]
    public async Task CodeSentForAFreeAddressRegistersTheUser()
    {
        using var client = _factory.CreateClient();
        var deviceId = Guid.NewGuid().ToString("N")[..8];
        var email = "alice+code-" + deviceId + "@storage.local";
        var sent = await PostAsync(client, "/api/v2/Auth/SendCode", new { email, deviceId });
        Assert.Equal("SendCode_EmailSend", (string)sent["response"]["value"]);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var code = connection.ExecuteScalar<string>(@"SELECT ""Code"" FROM public.""CheckCodes"" WHERE ""DeviceUid"" = :deviceId", new { deviceId });

        var registered = await PostAsync(client, "/api/v2/Auth/CheckCode", new { email, deviceId, code, userPassword = "Code-pass12" });
        Assert.Equal("NewUser", (string)registered["response"]["value"]["state"]);
        Assert.Equal(email, (string)registered["response"]["value"]["user"]["email"]);
    }

    private static async Task<JToken> PostAsync(HttpClient client, string url, object body)
    {
        using var response = await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
        return JToken.Parse(text);
    }
}
