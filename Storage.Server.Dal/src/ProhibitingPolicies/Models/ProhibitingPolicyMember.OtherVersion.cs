/*
 * Links a policy to an entity by id and type. Equals and GetHashCode both use all three values, so
 * duplicate links count as one in sets and dictionaries.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

public sealed class ProhibitingPolicyMember
{
	public long PolicyId { get; set; }

	public long EntityId { get; set; }

	public EntityTypes EntityType { get; set; }

	public override bool Equals(object obj) =>
		obj is ProhibitingPolicyMember other &&
		PolicyId == other.PolicyId &&
		EntityId == other.EntityId &&
		EntityType == other.EntityType;

	public override int GetHashCode() => HashCode.Combine(PolicyId, EntityId, EntityType);
}
