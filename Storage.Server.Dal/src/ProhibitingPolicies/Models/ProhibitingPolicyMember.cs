/*
 * Describes one member of a prohibiting policy. Two members are equal when policy id, entity id
 * and entity type all match, so duplicates collapse in hash sets and dictionaries.
 */
using Storage.Server.Contracts;
using System;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;
/// <summary>
/// Участник политики проибиции
/// </summary>
public sealed class ProhibitingPolicyMember
{
    /// <summary>
    /// Id политики запрета
    /// </summary>
    public long PolicyId { get; set; }

    ///<inheritdoc cref="Users.Models.User.Id"/>
    public long EntityId { get; set; }

    ///<inheritdoc cref="User.EntityType"/>
    public EntityTypes EntityType { get; set; }


    public override bool Equals(object obj)
    {
        // Null, or an object of any other type, fails the pattern and is never equal.
        if (obj is not ProhibitingPolicyMember entity)
        {
            return false;
        }

        return PolicyId == entity.PolicyId &&
               EntityId == entity.EntityId &&
               EntityType == entity.EntityType;
    }

    public override int GetHashCode()
    {
        // Combines the same three fields that Equals compares, so equal members get equal hashes.
        return HashCode.Combine(PolicyId, EntityId, EntityType);
    }
}
