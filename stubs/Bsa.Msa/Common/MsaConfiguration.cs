// Stand-in for the outside library Bsa.Msa (not served by any package registry): the configuration that the
// library's settings types read. Written from how the project's settings classes use SettingsBase.

using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Common;

/// <summary>
/// The program configuration seen by the bus and the settings types. Unless the host hands over its own
/// configuration with <see cref="Use"/>, it is read once from appsettings.json and
/// appsettings.{environment}.json beside the program, then from environment variables.
/// </summary>
public static class MsaConfiguration
{
    private static readonly object Sync = new();
    private static IConfiguration _current;

    /// <summary>The configuration in use.</summary>
    public static IConfiguration Current
    {
        get
        {
            var current = _current;
            if (current != null)
            {
                return current;
            }

            lock (Sync)
            {
                return _current ??= BuildDefault();
            }
        }
    }

    /// <summary>Makes the settings types read <paramref name="configuration"/> (the host's configuration).</summary>
    public static void Use(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        lock (Sync)
        {
            _current = configuration;
        }
    }

    private static IConfiguration BuildDefault()
    {
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
        if (!string.IsNullOrEmpty(environment))
        {
            builder.AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: false);
        }

        return builder.AddEnvironmentVariables().Build();
    }
}
