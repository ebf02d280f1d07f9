// Stand-in for the outside library Bsa.Msa (not served by any package registry): how the in-process bus
// names queues for message types and handlers.

using System.Reflection;
using Bsa.Msa.Common.Services.MessageHandling;

namespace Bsa.Msa.Common.Helpers;

/// <summary>Queue names used by the bus.</summary>
public static class EndpointNames
{
    /// <summary>Suffix of the queue that keeps messages a handler failed on for good.</summary>
    public const string ErrorSuffix = ".error";

    /// <summary>Default queue of a message type: its full name.</summary>
    public static string ForMessage(Type messageType) => messageType.FullName ?? messageType.Name;

    /// <summary>
    /// Queue of a handler: the configured endpoint, else the handler's [MessageRealization] name, else the
    /// default queue of its message type.
    /// </summary>
    public static string ForHandler(Type handlerType, Type messageType, string configuredEndpoint)
    {
        if (!string.IsNullOrWhiteSpace(configuredEndpoint))
        {
            return configuredEndpoint.Trim();
        }

        var realization = handlerType.GetCustomAttribute<MessageRealizationAttribute>();
        if (!string.IsNullOrWhiteSpace(realization?.Name))
        {
            return realization.Name;
        }

        return ForMessage(messageType);
    }

    /// <summary>The error queue of <paramref name="endpoint"/>.</summary>
    public static string ErrorQueue(string endpoint) => endpoint + ErrorSuffix;
}
