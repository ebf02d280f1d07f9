/*
 * Joins a prohibiting policy with its members and converts it back, splitting one member list by
 * entity type into roles, users and categories; it also offers a validation result for rule
 * parameters that is built only through two factory methods.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

public sealed class ProhibitingPolicyWithMembers
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public long CustomerId { get; set; }
    public bool? ExcludeForSelectedMembers { get; set; }
    public ProhibitingPolicyNetworkScope NetworkScope { get; set; }
    public ICollection<ProhibitingPolicyRuleDto> ProhibitingPolicyRules { get; set; }
    public List<ProhibitingPolicyMember> Roles { get; set; }
    public List<ProhibitingPolicyMember> Users { get; set; }
    public List<ProhibitingPolicyMember> Categories { get; set; }

    /// <summary>
    /// Members other than Role, User and Category are dropped, and members must not be null when
    /// policy is set, since Where throws on a null source; NetworkScope falls back to 0 when the
    /// policy has none, and rules become DTOs, empty when absent.
    /// </summary>
    public static ProhibitingPolicyWithMembers? Map(ProhibitingPolicy policy, List<ProhibitingPolicyMember> members)
    {
        if (policy is null)
            return null;
        return new ProhibitingPolicyWithMembers()
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers,
            NetworkScope = policy.NetworkScope ?? 0,
            ProhibitingPolicyRules = policy.Prohibitions?.Select(ProhibitingPolicyRuleDto.Map).ToList() ?? [],
            Roles = members.Where(member => member.EntityType == EntityTypes.Role).ToList(),
            Users = members.Where(member => member.EntityType == EntityTypes.User).ToList(),
            Categories = members.Where(member => member.EntityType == EntityTypes.Category).ToList()
        };
    }

    /// <summary>
    /// The reverse map keeps only policy fields and rules; the three member lists are not carried
    /// into ProhibitingPolicy, and a null rule collection gives null Prohibitions.
    /// </summary>
    public static ProhibitingPolicy? Map(ProhibitingPolicyWithMembers policy)
    {
        if (policy == null)
            return null;

        return new ProhibitingPolicy
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers,
            NetworkScope = policy.NetworkScope,
            Prohibitions = policy.ProhibitingPolicyRules?.Select(ProhibitingPolicyRuleDto.Map).ToList()
        };
    }
}


/// <summary>
/// The private constructor forces use of Successful, which leaves ErrorMessages null, or
/// Unsuccessful, which stores the given list as is; IsValid stays settable, but ErrorMessages does
/// not.
/// </summary>
public class RuleParamsValidationResult
{
    public static RuleParamsValidationResult Successful() => new(isValid: true);

    public static RuleParamsValidationResult Unsuccessful(List<string> errors) => new(isValid: false, errors);

    private RuleParamsValidationResult(bool isValid, List<string>? errors = null)
    {
        IsValid = isValid;
        ErrorMessages = errors;
    }

    public bool IsValid { get; set; }
    public List<string>? ErrorMessages { get; }
}
