/*
 * Command whose type is fixed to MarkMessagesAsRead; it names the interlocutor and a message id,
 * both plain longs serialized as data members.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class MarkMessagesAsReadCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.MarkMessagesAsRead;

        [DataMember]
        public long InterlocutorId { get; set; }

        [DataMember]
        public long MessageId { get; set; }
    }
}
