/*
 * Carries a LinkDataModel and a LinkItem together with two User objects, User and ToUser, all of
 * them settable references.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class InviteLinkMessage
{
    public LinkDataModel LinkDataModel { get; set; }
    public LinkItem      LinkItem      { get; set; }
    public User          User          { get; set; }
    public User          ToUser        { get; set; }
}
