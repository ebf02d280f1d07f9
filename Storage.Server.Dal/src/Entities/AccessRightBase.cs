/*
 * Base for one access-right row linking a principal to an entity; each subclass fixes Kind, and
 * TypeList derives a list from Type.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Entities;

public abstract class AccessRightBase
{
    public abstract AccessRightKind Kind { get; }

    public long EntityId { get; set; }

    public int EntityType { get; set; }

    public long PrincipalId { get; set; }

    public AccessType Type { get; set; }

    public List<AccessType> TypeList
    {
        get
        {
            var list = new List<AccessType>();
            // A new list is built on every get from whatever AccessExt.MapAccessRightType adds for
            // Type, so edits to a returned list are lost.
            AccessExt.MapAccessRightType(Type, list);

            return list;
        }
    }

    public long? OwnerId { get; set; }
}
