// Stand-in for the outside library Bsa.Msa (not served by any package registry): the broker settings read
// from the "rabbitMq" configuration section.

using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Settings;

namespace Bsa.Msa.RabbitMq.Core.Configuration;

/// <summary>Reads the optional "rabbitMq" section ("virtualHost").</summary>
public sealed class RabbitMqSettings : SettingsBase, IRabbitMqSettings
{
    public RabbitMqSettings()
    {
        var section = GetElement(true);
        var virtualHost = section?["virtualHost"];
        VirtualHost = string.IsNullOrWhiteSpace(virtualHost) ? "/" : virtualHost;
    }

    public string VirtualHost { get; }

    protected override string SectionName => "rabbitMq";
}
