// Stand-in for the outside library Bsa.Msa (not served by any package registry): the settings of one message
// handler as written in the "services" configuration (format version 1).

using Bsa.Msa.Common.Settings;

namespace Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;

/// <summary>
/// One entry of a service's "handlers" list: the handler type, the queue (subscription endpoint) it listens
/// on, and its attributes. Bus attributes: "retryCount" (redeliveries after a failure, default 2),
/// "retryDelay" (milliseconds before a redelivery, default 1000), "parallel" (messages handled at once,
/// default 1), "enabled" (false leaves the handler unsubscribed, default true).
/// </summary>
public class MessageHandlerSettings : AttributeSettings
{
    public MessageHandlerSettings(string type, string subscriptionEndpoint,
        IEnumerable<KeyValuePair<string, string>> attributes = null)
        : base(type, attributes)
    {
        Type = type;
        SubscriptionEndpoint = subscriptionEndpoint;
    }

    /// <summary>Handler type as written: full name, short name or assembly-qualified name.</summary>
    public string Type { get; }

    /// <summary>Queue the handler listens on; null means the bus picks the default for the message type.</summary>
    public string SubscriptionEndpoint { get; }

    /// <summary>Whether the bus subscribes the handler ("enabled" attribute, true unless set to false).</summary>
    public bool Enabled => this.GetAttBoolValue("enabled", true);

    /// <summary>Whether this entry names <paramref name="type"/>.</summary>
    public bool IsFor(Type type) => TypeNameMatch.Matches(Type, type);
}
