/*
 * Contract exposing two read-write boolean room settings for implementers to carry.
 */
namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

public interface IRoomSettings
{
    bool IsAllowInviteAllMembers { get; set; }
    bool IsEnableLink { get; set; }
}
