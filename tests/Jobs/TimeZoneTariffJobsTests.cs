using Dapper;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// The rows that sql/033 and sql/034 ship, through the started program as the owner of a company registered
/// the README's way (Basic sign-in).
/// </summary>
public class TimeZoneTariffJobsTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public TimeZoneTariffJobsTests(HostFactory factory) => _factory = factory;

    private static string Json(object body) => Newtonsoft.Json.JsonConvert.SerializeObject(body);

    /// <summary>
    /// GET /api/v1/Timezone lists the IANA zones, Etc/UTC among them, with their standard offset and summer mark; a zone
    /// the owner saves through POST /api/v1/Settings reads back from GET /api/v1/Settings (an unknown id was dropped).
    /// </summary>
    [Fact]
    public async Task TimeZonesAreListedAndTheOwnersZoneReadsBack()
    {
        var (owner, _) = await RegisterOwnerAsync(_factory);
        var zones = (JArray)Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Timezone"));
        Assert.Contains(zones, z => (string)z["name"] == "Etc/UTC" && (int)z["utcOffsetMinutes"] == 0);
        var berlin = Assert.Single(zones, z => (string)z["name"] == "Europe/Berlin");
        Assert.Equal(60, (int)berlin["utcOffsetMinutes"]);
        Assert.True((bool)berlin["hasSummerOffset"]);

        Assert.True((bool)Parse(await owner.SendAsync(HttpMethod.Post, "/api/v1/Settings", Json(new { timezone = new { id = (long)berlin["id"] } }))));
        var settings = Parse(await owner.SendAsync(HttpMethod.Get, "/api/v1/Settings"));
        Assert.Equal((long)berlin["id"], (long)settings["timezone"]["id"]);
        Assert.Equal("Europe/Berlin", (string)settings["timezone"]["name"]);
    }

    /// <summary>
    /// GET /api/Tariff lists the shipped tariff, and POST /api/Payment/calc prices a payment on it for the caller's
    /// customer: 300 a licence, 2 licences (it answered 500 "Tariff not found").
    /// </summary>
    [Fact]
    public async Task ShippedTariffIsListedAndAPaymentIsPricedOnIt()
    {
        var (owner, _) = await RegisterOwnerAsync(_factory);
        var tariff = Assert.Single((JArray)Parse(await owner.SendAsync(HttpMethod.Get, "/api/Tariff")), t => (string)t["name"] == "Cloud office");

        var order = Parse(await owner.SendAsync(HttpMethod.Post, "/api/Payment/calc", Json(new { tariffId = (int)tariff["id"], quantity = 2 })));
        Assert.Equal(600, (double)order["amount"]);
        Assert.Equal((int)tariff["id"], (int)order["type"]);
    }

    /// <summary>GET /api/Tariff lists a monthly tariff of 1000 at 10% off at a total of 900 (it answered 1100).</summary>
    [Fact]
    public async Task MonthlyTariffIsListedWithItsDiscountTakenOff()
    {
        var (owner, _) = await RegisterOwnerAsync(_factory);
        var name = "Discounted " + Guid.NewGuid();
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"INSERT INTO public.""Tariffs"" (""Name"", ""Price"", ""Type"", ""Period"", ""IsEnabled"", ""DiskSpace"", ""DiskSpacePrice"", ""Discount"", ""PeriodType"")
                                 VALUES (:name, 1000, 0, 1, 1, 10240, 0, 10, 0)", new { name });
        }

        var tariff = Assert.Single((JArray)Parse(await owner.SendAsync(HttpMethod.Get, "/api/Tariff")), t => (string)t["name"] == name);
        Assert.Equal(900m, (decimal)tariff["totalPrice"]);
    }
}
