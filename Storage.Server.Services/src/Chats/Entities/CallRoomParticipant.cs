/*
 * Tracks one user's state in a call room. Reading Status can change it: an Invited or
 * WaitingForInvite participant added over 120 seconds ago becomes Declined. IsTheoreticallyActive
 * and IsIncoming read Status, so they trigger the same expiry.
 */
using System;

namespace Storage.Server.Services.Chats.Entities
{
    public class CallRoomParticipant
    {
        public string UserJid { get; set; }

        public CallRoomParticipantStatus Status
        {
            get
            {
                if (_status == CallRoomParticipantStatus.Invited
                    || _status == CallRoomParticipantStatus.WaitingForInvite)
                {
                    // AddedToGroupTime is compared with UtcNow, so it must be UTC. A participant
                    // added 121 seconds ago gives a threshold one second later than
                    // AddedToGroupTime, so it is Declined. An unset time (DateTime.MinValue)
                    // expires on the first read.
                    var thresold = DateTime.UtcNow.AddSeconds(-_invitedThresoldSeconds);

                    if (thresold > AddedToGroupTime)
                    {
                        Status= CallRoomParticipantStatus.Declined;
                    }
                }

                return _status;
            }
            set
            {
                // Setting the current value is ignored, so StatusUpdateTime keeps the time of the
                // last real change.
                if (_status == value)
                {
                    return;
                }

                _status = value;
                StatusUpdateTime = DateTime.UtcNow;
            }
        }


        public bool IsTheoreticallyActive => Status == CallRoomParticipantStatus.Active
                                             || Status == CallRoomParticipantStatus.Invited
                                             || Status == CallRoomParticipantStatus.WaitingForInvite;

        public bool IsIncoming => Status == CallRoomParticipantStatus.Invited
                                  || Status == CallRoomParticipantStatus.WaitingForInvite;

        public DateTime AddedToGroupTime { get; set; }

        public DateTime StatusUpdateTime { get; private set; }

        private readonly int _invitedThresoldSeconds = 120;

        private CallRoomParticipantStatus _status;
    }
}
