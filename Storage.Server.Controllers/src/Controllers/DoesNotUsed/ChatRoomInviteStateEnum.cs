/*
 * Two-value state for a chat room invite: new or already existing.
 */
namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

public enum ChatRoomInviteStateEnum
{
    New = 0,
    Exists = 1
}
