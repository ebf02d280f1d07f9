using Microsoft.Extensions.Configuration;
using Storage.Server.Common;

namespace Storage.Server.ChatServer;

/// <summary>
/// Settings for the chat listener; the port is fixed at construction.
/// </summary>
public sealed class ChatServerSettings : IChatServerSettings
{
    public ChatServerSettings()
    {
        Port = 5223;
    }

    /// <summary>
    /// Setting that holds the port ("ChatServer:Port" in appsettings).
    /// </summary>
    public const string PortKey = "ChatServer:Port";

    /// <summary>
    /// Port from the <see cref="PortKey"/> setting; 5223 when it is not set.
    /// </summary>
    public ChatServerSettings(IConfiguration configuration) : this()
    {
        ArgumentNullException.ThrowIfNull(configuration);

        if (int.TryParse(configuration[PortKey], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var port))
        {
            Port = port;
        }
    }

    public int Port { get; }
}
