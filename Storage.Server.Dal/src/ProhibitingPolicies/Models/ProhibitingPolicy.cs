/*
 * Describes a prohibiting policy owned by a customer: its name, a description that defaults to an
 * empty string rather than null, an optional member-exclusion flag and network scope, and the
 * rules it applies.
 */
using Storage.Server.Contracts.ProhibitingPolicies;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

public sealed class ProhibitingPolicy
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; } = string.Empty;

    public long CustomerId { get; set; }

    public bool? ExcludeForSelectedMembers { get; set; }

    public ProhibitingPolicyNetworkScope? NetworkScope { get; set; }

    public ICollection<ProhibitingPolicyRule> Prohibitions { get; set; }
}
