/*
 * Carries the fields for creating or updating a prohibiting policy and turns them into the policy
 * model.
 */
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

public sealed class UpsertProhibitingPolicyRequest
{
    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public long CustomerId { get; set; }
    public bool? ExcludeForSelectedMembers { get; set; }
    public ProhibitingPolicyNetworkScope? NetworkScope { get; set; }
    /// <summary>
    /// Member lists start empty, while the rule and category collections start null.
    /// </summary>
    public ICollection<long> Roles { get; set; } = [];
    public ICollection<long> Users { get; set; } = [];

    public ICollection<ProhibitingPolicyRuleDto> ProhibitingPolicyRules { get; set; }
    public ICollection<long> Categories { get; set; }

    /// <summary>
    /// Copies only policy fields and rules, so Roles, Users and Categories are not part of the
    /// result; policyId defaults to 0, and null ProhibitingPolicyRules leaves Prohibitions null
    /// rather than empty.
    /// </summary>
    public Models.ProhibitingPolicy Map(long policyId = 0) =>
        new()
        {
            Id = policyId,
            Name = Name,
            Description = Description,
            CustomerId = CustomerId,
            ExcludeForSelectedMembers = ExcludeForSelectedMembers,
            NetworkScope = NetworkScope,
            Prohibitions = ProhibitingPolicyRules?.Select(ProhibitingPolicyRuleDto.Map).ToList(),
        };
}
