using Autofac;
using Dapper;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>The licence server stand-in (stubs/LicenseServer) on the address of the space.license.url row, as scripts/start.sh runs it.</summary>
public sealed class LicenseServerFixture : IDisposable
{
    private const string Url = "http://localhost:5093";
    private readonly System.Diagnostics.Process _process;

    public LicenseServerFixture()
    {
        if (!StandInProcess.Answers(Url + "/app/licenses/activationCode/probe"))
        {
            _process = StandInProcess.Start("LicenseServer", Url, "/app/licenses/activationCode/probe");
        }
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10000);
        }
        _process?.Dispose();
    }
}

/// <summary>The program as it starts, on the hosted (SaaS) edition: the settings service answers AppType "saas".</summary>
public sealed class SaasHostFactory : HostFactory
{
    protected override IHost CreateHost(IHostBuilder builder)
    {
        builder.ConfigureContainer<ContainerBuilder>(c =>
            c.RegisterDecorator<IMessageSettingsService>((_, _, inner) => new SaasSettings(inner)));
        return base.CreateHost(builder);
    }

    private sealed class SaasSettings(IMessageSettingsService inner) : IMessageSettingsService
    {
        public string GetByKey(string key, string lang, string def = null) => inner.GetByKey(key, lang, def);
        public string GetByHost(string key, string host, string def = null) => inner.GetByHost(key, host, def);
        public void Delete(string key, string lang) => inner.Delete(key, lang);
        public string GetByKey(string key) => inner.GetByKey(key);
        public void Add(string key, string value, string lang) => inner.Add(key, value, lang);
        public string GetDefault(string key, string def = null, string lang = null) =>
            key == MessageKeys.AppType ? "saas" : inner.GetDefault(key, def, lang);
    }
}

/// <summary>
/// Jobs 11, 14 and 16 through the started program: LicensesController against the licence server stand-in, the
/// Tariff controller, the customer group list (GroupController) and ProductNotification on an edition that is not SaaS.
/// </summary>
public class OrganisationJobsTests : IClassFixture<HostFactory>, IClassFixture<LicenseServerFixture>
{
    private readonly HostFactory _factory;

    public OrganisationJobsTests(HostFactory factory, LicenseServerFixture _) => _factory = factory;

    /// <summary>A new customer holding the given users.</summary>
    internal static int NewCustomer(params SignedInClient[] users)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var customerId = connection.ExecuteScalar<int>(
            @"INSERT INTO public.""Customers"" (""Title"", ""Alias"", ""Status"", ""Uid"") VALUES (:name, :name, 1, :uid) RETURNING ""Id""",
            new { name = "Org " + users[0].Name, uid = Guid.NewGuid() });
        connection.Execute(@"UPDATE public.""Users"" SET ""CustomerId"" = :customerId WHERE ""Id"" = ANY(:ids)",
            new { customerId, ids = users.Select(x => x.UserId).ToArray() });
        return customerId;
    }

    private static long Scalar(string sql, object args)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.ExecuteScalar<long>(sql, args);
    }

    private static long Tariff(string name, int type, int enabled = 1) => Scalar(
        @"INSERT INTO public.""Tariffs"" (""Name"", ""Price"", ""Type"", ""Period"", ""IsEnabled"", ""DiskSpace"", ""DiskSpacePrice"", ""Discount"", ""PeriodType"")
          VALUES (:name, 0, :type, 1, :enabled, 10240, 0, 0, 0) RETURNING ""Id""", new { name, type, enabled });

    private static void Quota(int customerId, long tariffId, int activeUsers) => Scalar(
        @"DELETE FROM public.""CustomerQuota"" WHERE ""TenantId"" = :customerId;
          INSERT INTO public.""CustomerQuota"" (""TariffId"", ""Stamp"", ""Quantity"", ""TenantId"", ""ActiveUsers"", ""MaxTotalSize"", ""Visible"", ""CreateOn"")
          VALUES (:tariffId, :stamp, 1, :customerId, :activeUsers, 10240, 1, :stamp) RETURNING ""Id""",
        new { customerId, tariffId, activeUsers, stamp = DateTime.UtcNow.AddMonths(1) });

    /// <summary>
    /// An administrator lists the customer's licences, a plain user only its own; an unknown key is not found; a code
    /// applied is refused by the licence server and nothing is stored.
    /// </summary>
    [Fact]
    public async Task LicencesListedPerRoleAndCodeRefusedByTheLicenceServer()
    {
        var admin = new SignedInClient(_factory, RoleType.Admin);
        var user = new SignedInClient(_factory);
        var customerId = NewCustomer(admin, user);
        foreach (var owner in new[] { admin, user })
        {
            Scalar(@"INSERT INTO public.""Licenses"" (""CustomerId"", ""OwnerId"", ""InstallationGuid"", ""MachineId"", ""ProductType"", ""Status"", ""Key"", ""GroupId"")
                     VALUES (:customerId, :owner, :key, :key, 'desktop', 1, :key, '') RETURNING ""Id""", new { customerId, owner = owner.UserId, key = "key-" + owner.Name });
        }

        var all = JObject.Parse((await admin.SendAsync(HttpMethod.Get, "/api/v1/Licenses")).Body);
        Assert.Equal(2, (int)all["count"]);
        var own = JObject.Parse((await user.SendAsync(HttpMethod.Get, "/api/v1/Licenses")).Body);
        Assert.Equal(user.UserId, (long)Assert.Single(own["items"]!)["ownerId"]);

        Assert.Equal(404, (await user.SendAsync(HttpMethod.Get, "/api/v1/Licenses/Check?key=none-" + user.Name + "&machineId=m")).Status);

        var code = "code-" + admin.Name;
        var applied = await admin.SendAsync(HttpMethod.Get, "/api/v1/Licenses/ApplyCode?code=" + code);
        Assert.Equal(200, applied.Status);
        Assert.False((bool)JObject.Parse(applied.Body)["success"]);
        Assert.Equal(0, Scalar(@"SELECT count(*) FROM public.""LicenseCodes"" WHERE ""Code"" = :code", new { code }));
        Assert.Equal(0, (int)JObject.Parse((await admin.SendAsync(HttpMethod.Get, "/api/v1/Licenses/Codes")).Body)["count"]);
    }

    /// <summary>
    /// Activation: refused on a tariff of type None (400), when the active licences fill the quota (409), and by the
    /// licence server when there is room (it answers no licence data); no licence is stored.
    /// </summary>
    [Fact]
    public async Task ActivationIsRefusedAndStoresNoLicence()
    {
        var user = new SignedInClient(_factory);
        var customerId = NewCustomer(user);
        var body = "{\"installationGuid\":\"g-" + user.Name + "\",\"machineID\":\"m-" + user.Name + "\",\"productType\":\"desktop\"}";

        Quota(customerId, Tariff("None " + user.Name, -2, 0), 5);
        Assert.Equal(400, (await user.SendAsync(HttpMethod.Post, "/api/v1/Licenses/Activate", body)).Status);
        Quota(customerId, Tariff("Full " + user.Name, 0, 0), 0);
        Assert.Equal(409, (await user.SendAsync(HttpMethod.Post, "/api/v1/Licenses/Activate", body)).Status);
        Quota(customerId, Tariff("Room " + user.Name, 0, 0), 5);
        Assert.Equal(500, (await user.SendAsync(HttpMethod.Post, "/api/v1/Licenses/Activate", body)).Status);

        Assert.Equal(0, Scalar(@"SELECT count(*) FROM public.""Licenses"" WHERE ""CustomerId"" = :customerId", new { customerId }));
    }

    /// <summary>
    /// Tariffs are listed; a customer's first visit answers the code's 400 while no Start tariff is listed, registers a
    /// month of the Start tariff when one is, and the next visit answers that tariff with its user and disk counters.
    /// </summary>
    [Fact]
    public async Task FirstVisitRegistersTheStartTariffForAMonth()
    {
        var user = new SignedInClient(_factory);
        var customerId = NewCustomer(user);
        Scalar(@"UPDATE public.""Tariffs"" SET ""IsEnabled"" = 0 WHERE ""Type"" = 64 RETURNING ""Id""", null);
        Assert.Equal(400, (await user.SendAsync(HttpMethod.Get, "/api/Tariff/getUserTariff")).Status);

        var start = Tariff("Start " + user.Name, 64);
        try
        {
            Assert.Contains(JArray.Parse((await user.SendAsync(HttpMethod.Get, "/api/Tariff")).Body), x => (long)x["id"] == start);
            Assert.Equal(204, (await user.SendAsync(HttpMethod.Get, "/api/Tariff/getUserTariff")).Status);
            var stamp = Scalar(@"SELECT extract(epoch FROM ""Stamp"")::bigint FROM public.""CustomerQuota"" WHERE ""TenantId"" = :customerId AND ""TariffId"" = :start",
                new { customerId, start });
            Assert.InRange(DateTimeOffset.FromUnixTimeSeconds(stamp).UtcDateTime, DateTime.UtcNow.AddDays(27), DateTime.UtcNow.AddDays(32));

            var tariff = JObject.Parse((await user.SendAsync(HttpMethod.Get, "/api/Tariff/getUserTariff")).Body);
            Assert.Equal(start, (long)tariff["id"]);
            Assert.Equal(1, (int)tariff["status"]); // Enabled
            Assert.Equal(1, (double)tariff["userCounter"]["currentAmount"]);
            Assert.Equal(1, (double)tariff["userCounter"]["possibleAmount"]);
            Assert.Equal(10240, (double)tariff["diskCounter"]["possibleAmount"]);
        }
        finally
        {
            Scalar(@"UPDATE public.""Tariffs"" SET ""IsEnabled"" = 0 WHERE ""Id"" = :start RETURNING ""Id""", new { start });
        }
    }

    /// <summary>The customer's groups of the asked type whose name starts with the text; other customers' groups are not listed.</summary>
    [Fact]
    public async Task CustomerGroupsOfATypeAreListed()
    {
        var user = new SignedInClient(_factory);
        var customerId = NewCustomer(user);
        foreach (var (name, type, customer) in new[] { ("Sales", 5, customerId), ("Support", 5, customerId), ("Docs", 3, customerId), ("Sales", 5, 1) })
        {
            Scalar(@"INSERT INTO public.""Groups"" (""Uid"", ""Name"", ""EntityType"", ""CustomerId"", ""OwnerId"") VALUES (:uid, :name, :type, :customer, :owner) RETURNING ""Id""",
                new { uid = Guid.NewGuid().ToString(), name = user.Name + name, type, customer, owner = user.UserId });
        }

        var groups = JArray.Parse((await user.SendAsync(HttpMethod.Get, "/api/v1/Group?type=5&like=" + user.Name + "S")).Body);
        Assert.Equal(new[] { user.Name + "Sales", user.Name + "Support" }, groups.Select(x => (string)x["name"]).Order());
        Assert.All(groups, x => Assert.Equal(customerId, (int)x["customerId"]));
    }

    /// <summary>Where the edition is not SaaS, ProductNotification answers the SaaS-only error (400) to reading and saving.</summary>
    [Fact]
    public async Task ProductNotificationIsSaasOnly()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        Assert.Equal(400, (await admin.SendAsync(HttpMethod.Get, "/api/v1/ProductNotification")).Status);
        Assert.Equal(400, (await admin.SendAsync(HttpMethod.Post, "/api/v1/ProductNotification", "{\"updateInfo\":{\"updateId\":\"u\"}}")).Status);
    }
}

/// <summary>Job 14 on the SaaS edition: a product notification is saved and read back; a body without UpdateInfo is refused.</summary>
public class ProductNotificationSaasTests : IClassFixture<SaasHostFactory>
{
    private readonly SaasHostFactory _factory;

    public ProductNotificationSaasTests(SaasHostFactory factory) => _factory = factory;

    [Fact]
    public async Task NotificationIsSavedAndReadBack()
    {
        var admin = new SignedInClient(_factory, RoleType.SuperUser);
        var body = "{\"updateInfo\":{\"updateId\":\"" + admin.Name + "\",\"version\":\"2.1\",\"topic\":\"New\",\"isEnabled\":true}}";
        Assert.Equal(200, (await admin.SendAsync(HttpMethod.Post, "/api/v1/ProductNotification", body)).Status);
        var read = JObject.Parse((await admin.SendAsync(HttpMethod.Get, "/api/v1/ProductNotification")).Body);
        Assert.Equal(admin.Name, (string)read["updateInfo"]["updateId"]);

        Assert.Equal(400, (await admin.SendAsync(HttpMethod.Post, "/api/v1/ProductNotification", "{}")).Status);
        Assert.Equal(406, (await new SignedInClient(_factory).SendAsync(HttpMethod.Post, "/api/v1/ProductNotification", body)).Status);
    }
}
