using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Storage.Server.Tests.Host;

public class HostStartTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public HostStartTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task HostStartsAndAnswersHttp()
    {
        using var client = _factory.CreateClient();

        using var response = await client.GetAsync("/no-such-route");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
