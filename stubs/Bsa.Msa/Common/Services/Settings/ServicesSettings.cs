// Stand-in for the outside library Bsa.Msa (not served by any package registry): the "services" section of
// the configuration, which lists each service's message handlers and commands. Written from
// SystemMonitoringService.ReadHandlerEndpoints and from what the handlers and commands read.

using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Common.Services.Settings;

/// <summary>
/// Reads the "services" section:
/// <code>
/// "services": [ { "name": "Processing",
///                 "handlers": [ { "type": "SendEmailMessageHandler", "subscriptionEndpoint": "Send.Email",
///                                 "retryCount": "2", "attributes": { "fromEmail": "..." } } ],
///                 "commands": [ { "type": "DeleteGlobalTrashCommand", "interval": "01:00:00",
///                                 "attributes": { "retentionDays": "30" } } ] } ]
/// </code>
/// Services may also be written as an object keyed by service name.
/// </summary>
public class ServicesSettings
{
    public const string SectionName = "services";

    private readonly IReadOnlyList<ServiceSettings> _services;

    public ServicesSettings(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _services = configuration.GetSection(SectionName).GetChildren()
            .Select(section => new ServiceSettings(section))
            .ToList();
    }

    public IReadOnlyList<ServiceSettings> GetServices() => _services;

    /// <summary>The first handler entry naming <paramref name="handlerType"/>, or null.</summary>
    public MessageHandlerSettings FindHandler(Type handlerType) =>
        _services.SelectMany(x => x.GetHandlers()).FirstOrDefault(x => x.IsFor(handlerType));

    /// <summary>The command entries of all services.</summary>
    public IEnumerable<CommandSettings> GetCommands() => _services.SelectMany(x => x.GetCommands());
}

/// <summary>One service of the "services" section.</summary>
public class ServiceSettings
{
    private readonly IReadOnlyList<MessageHandlerSettings> _handlers;
    private readonly IReadOnlyList<CommandSettings> _commands;

    public ServiceSettings(IConfigurationSection section)
    {
        Name = section["name"] ?? section.Key;
        _handlers = section.GetSection("handlers").GetChildren()
            .Select(x => new MessageHandlerSettings(x["type"] ?? x.Key,
                x["subscriptionEndpoint"] ?? x["endpoint"], AttributeSettings.ReadAttributes(x)))
            .ToList();
        _commands = section.GetSection("commands").GetChildren()
            .Select(x => new CommandSettings(x["type"] ?? x.Key, AttributeSettings.ReadAttributes(x)))
            .ToList();
    }

    public string Name { get; }

    public IReadOnlyList<MessageHandlerSettings> GetHandlers() => _handlers;

    public IReadOnlyList<CommandSettings> GetCommands() => _commands;
}
