/*
 * Identifies an actor user and a target user, each by id, name and login, plus a session id.
 */
namespace Storage.Server.Services.UserActions.Entities;

public sealed class ImpersonationUserActionJson : UserActionJsonBase
{
    public long ActorUserId { get; set; }
    public string ActorName { get; set; }
    public string ActorLogin { get; set; }

    public long TargetUserId { get; set; }
    public string TargetName { get; set; }
    public string TargetLogin { get; set; }

    public long SessionId { get; set; }
}
