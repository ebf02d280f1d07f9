/*
 * Starts the program through HostFactory and checks that the version route answers 200 with the
 * controllers assembly's name.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Storage.Server.Tests.Host;

public class HostStartTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public HostStartTests(HostFactory factory) => _factory = factory;

    [Fact]
    public async Task HostStartsAndAnswersTheVersionRoute()
    {
        using var client = _factory.CreateClient();

        using var response = await client.GetAsync("/api/v1/Version");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Either casing is accepted, so the check holds whichever property naming the JSON output
        // uses.
        Assert.Equal("Storage.Server.Controllers", (string)body["name"] ?? (string)body["Name"]);
    }
}
