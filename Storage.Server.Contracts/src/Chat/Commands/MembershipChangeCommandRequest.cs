/*
 * Command whose type is fixed to ChangeMembership: Action, an ActionType, says which membership
 * change applies to the listed user ids in the group given by GroupId.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class MembershipChangeCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.ChangeMembership;

        [DataMember]
        public ActionType Action { get; set; }

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public List<long> UsersIds { get; set; }
    }
}
