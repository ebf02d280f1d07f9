/*
 * Carries entity ids, user ids and role ids; an AccessType; a User; an EntityTypes value;
 * Recursive and Notify flags; and a correlation id. It matches ShareEntityRequest except that it
 * holds a CorrelationId string instead of an ApiContext.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ShareAccessRightsMessage
{
    public List<long>    Ids        { get; set; }
    public List<long>    UserIds    { get; set; }
    public List<long>    RoleIds    { get; set; }
    public AccessType    Type       { get; set; }
    public User          User       { get; set; }
    public EntityTypes   EntityType { get; set; }
    public bool          Recursive  { get; set; }
    public bool          Notify     { get; set; }
    public string        CorrelationId { get; set; }
}
