/*
 * Predicates that decide whether a prohibiting policy applies to a request. A policy applies when
 * its subject, its network scope and, in IsApplied, its categories all match. The && short-circuit
 * means a Lazy network or category value is forced only after the earlier checks pass, and
 * IsAppliedToSubjectAndNetwork never forces categories.
 */
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Services.Impl.ProhibitingPolicies;

public static class ProhibitingPolicyConditions
{
  public static bool IsApplied(
    ProhibitingPolicyWithMembers policy,
    ProhibitingPolicySubject subject,
    Lazy<bool> isLocalNetwork,
    Lazy<HashSet<long>> entityCategoryIds)
  {
    ArgumentNullException.ThrowIfNull(policy);
    ArgumentNullException.ThrowIfNull(subject);
    return IsSubjectMatched(policy, subject) &&
           IsNetworkMatched(policy.NetworkScope, isLocalNetwork) &&
           IsCategoryMatched(policy, entityCategoryIds);
  }

  public static bool IsAppliedToSubjectAndNetwork(
    ProhibitingPolicyWithMembers policy,
    ProhibitingPolicySubject subject,
    Lazy<bool> isLocalNetwork)
  {
    ArgumentNullException.ThrowIfNull(policy);
    ArgumentNullException.ThrowIfNull(subject);
    return IsSubjectMatched(policy, subject) &&
           IsNetworkMatched(policy.NetworkScope, isLocalNetwork);
  }

  private static bool IsSubjectMatched(ProhibitingPolicyWithMembers policy, ProhibitingPolicySubject subject)
  {
    // An anonymous subject matches every policy, whatever its members or exclusion flag.
    if (subject.IsAnonymous)
      return true;

    var targetedByRole = policy.Roles?.Any(member => subject.RoleIds.Contains(member.EntityId)) == true;
    var targetedByUser = policy.Users?.Any(member => member.EntityId == subject.UserId) == true;
    var selected = targetedByRole || targetedByUser;

    // The exclusion flag inverts selection, so the policy targets everyone except the listed
    // members. For example, a user in role 4 against a policy that lists role 4 with exclusion set
    // does not match. A null flag behaves like false.
    return policy.ExcludeForSelectedMembers == true ? !selected : selected;
  }

  private static bool IsNetworkMatched(ProhibitingPolicyNetworkScope scope, Lazy<bool> isLocalNetwork)
  {
    // Any scope other than Internal or External matches without forcing the Lazy network check.
    return scope switch
    {
      ProhibitingPolicyNetworkScope.Internal => isLocalNetwork.Value,
      ProhibitingPolicyNetworkScope.External => !isLocalNetwork.Value,
      _ => true
    };
  }

  private static bool IsCategoryMatched(ProhibitingPolicyWithMembers policy, Lazy<HashSet<long>> entityCategoryIds)
  {
    // A policy without categories applies to every entity, and the category lookup is not
    // triggered.
    if (policy.Categories == null || policy.Categories.Count == 0)
      return true;

    return policy.Categories.Any(member => entityCategoryIds.Value.Contains(member.EntityId));
  }
}
