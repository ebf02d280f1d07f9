using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Tests.Host;
using Xunit;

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
}
