/*
 * Numbered states of a call room participant. WaitingForInvite and Invited lapse to Declined after
 * 120 seconds.
 */
namespace Storage.Server.Services.Chats.Entities
{
    public enum CallRoomParticipantStatus
    {
        Unknown = 0,
        Active = 1,
        WaitingForInvite = 2,
        Invited = 3,
        Declined = 4,
        Blocked = 5,
        Leaved = 6,
        Removed = 7
    }
}
