// Stand-in for the outside library Bsa.Msa (not served by any package registry): the As() view of a unit's
// settings, called as settings.As().GetAttStrValue(...) by the project's handlers.

using Bsa.Msa.Common.Settings;

namespace Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;

public static class SettingsExtensions
{
    /// <summary>The settings as a version-1 handler entry (the same object when it already is one).</summary>
    public static MessageHandlerSettings As(this ISettings settings)
    {
        if (settings is MessageHandlerSettings handlerSettings)
        {
            return handlerSettings;
        }

        return new MessageHandlerSettings(settings?.Name, settings?.GetAttribute("subscriptionEndpoint"),
            settings?.Attributes);
    }
}
