/*
 * Rule set for external links: roles, directories, a password rule, a maximum active period and
 * allowed access types, with a Clone that copies the rule.
 */
namespace Storage.Server.Contracts.ServerSettings;

using Storage.Server.Contracts.Entities;

public sealed class ExternalLinkRulesModel
{
    public int Id { get; set; }
    public List<CatalogValue>? Roles { get; set; }
    public List<ExternalLinkRuleDirectory>? ExternalLinkRuleDirectory { get; set; }
    public ExternalLinkRulePassword? Password { get; set; }
    public int? MaxActivePeriod { get; set; }
    public List<AccessType>? AccessTypes { get; set; }

    /// <summary>
    /// Roles and Password are copied through their own Clone. ToList gives a new directory list
    /// holding the same items, and AccessTypes gets a new list. Null collections and a null
    /// Password stay null.
    /// </summary>
    public ExternalLinkRulesModel Clone()
    {
        return new ExternalLinkRulesModel
        {
            Id = Id,
            Roles = Roles?.Select(r => r.Clone()).ToList(),
            ExternalLinkRuleDirectory = ExternalLinkRuleDirectory?.ToList(),
            Password = Password?.Clone(),
            MaxActivePeriod = MaxActivePeriod,
            AccessTypes = AccessTypes != null ? new List<AccessType>(AccessTypes) : null
        };
    }
}
