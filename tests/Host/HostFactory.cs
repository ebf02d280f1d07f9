using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace Storage.Server.Tests.Host;

/// <summary>
/// The program as it starts, with the TCP chat server on a free port so that tests run beside a started program, and
/// the roles that SignedInClient gives made before the program reads them.
/// </summary>
public class HostFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Jobs.SignedInClient.EnsureRoles();
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ChatServer:Port"] = "0",
        }));
    }
}
