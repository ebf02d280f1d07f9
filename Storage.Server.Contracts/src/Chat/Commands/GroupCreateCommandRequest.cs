/*
 * Command to create a group from a name and a list of initial user ids; its command type is fixed
 * to CreateGroup and is also a data member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupCreateCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.CreateGroup;

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public List<long> UsersIds { get; set; }
    }
}
