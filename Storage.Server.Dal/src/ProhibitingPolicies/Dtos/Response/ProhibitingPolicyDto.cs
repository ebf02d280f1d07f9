/*
 * Turns the prohibiting policy model into a response shape with non-null defaults.
 */
using Storage.Server.Contracts.ProhibitingPolicies;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;

public sealed class ProhibitingPolicyDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public long CustomerId { get; set; }
    public bool ExcludeForSelectedMembers { get; set; }
    public ProhibitingPolicyNetworkScope NetworkScope { get; set; }
    public ICollection<ProhibitingPolicyRuleDto> ProhibitingPolicyRules { get; set; }

    /// <summary>
    /// Returns null for a null policy; otherwise a missing ExcludeForSelectedMembers becomes false,
    /// a missing NetworkScope becomes the enum's default zero value, and null prohibitions become
    /// an empty rule list.
    /// </summary>
    public static ProhibitingPolicyDto? Map(Models.ProhibitingPolicy policy)
    {
        if (policy == null)
            return null;

        return new ProhibitingPolicyDto
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers ?? false,
            NetworkScope = policy.NetworkScope ?? default,
            ProhibitingPolicyRules = policy.Prohibitions?.Select(ProhibitingPolicyRuleDto.Map).ToList() ?? []
        };
    }

    /// <summary>
    /// A null sequence yields an empty list; null entries inside it map to null items.
    /// </summary>
    public static List<ProhibitingPolicyDto> MapList(IEnumerable<Models.ProhibitingPolicy>? policies) =>
        policies?.Select(Map).ToList() ?? [];
}
