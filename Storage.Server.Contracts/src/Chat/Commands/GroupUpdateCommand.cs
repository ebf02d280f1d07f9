/*
 * Command whose type is fixed to UpdateGroup; it carries the id of the target group and a group
 * name, both serialized as data members.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupUpdateCommand : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.UpdateGroup;

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public string GroupName { get; set; }
    }
}
