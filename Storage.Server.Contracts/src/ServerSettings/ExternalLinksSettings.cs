/*
 * Switches for external links plus a list of rules. Clone copies the switches and calls Clone on
 * each rule, and a null list stays null.
 */
namespace Storage.Server.Contracts.ServerSettings;

public sealed class ExternalLinksSettings
{
    public bool IsDisabled { get; set; }
    public bool IsEnabledRules { get; set; }
    public List<ExternalLinkRulesModel>? Rules { get; set; }

    public ExternalLinksSettings Clone()
    {
        return new ExternalLinksSettings
        {
            IsDisabled = IsDisabled,
            IsEnabledRules = IsEnabledRules,
            Rules = Rules?.Select(r => r.Clone()).ToList()
        };
    }
}
