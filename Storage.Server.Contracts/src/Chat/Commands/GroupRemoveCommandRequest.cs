/*
 * Command that names the group to remove by its id; its command type is fixed to RemoveGroup.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupRemoveCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.RemoveGroup;

        [DataMember]
        public long GroupId { get; set; }
    }
}
