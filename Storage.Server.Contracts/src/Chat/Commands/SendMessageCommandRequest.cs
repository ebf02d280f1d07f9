/*
 * Command whose type is fixed to SendMessage; it carries a recipient id, the time of sending and
 * the message text as data members.
 */
using System;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class SendMessageCommandRequest : CommandRequest
    {
        public override ChatCommandType ChatCommandType => ChatCommandType.SendMessage;

        [DataMember]
        public long RecipientId { get; set; }

        [DataMember]
        public DateTime SendTime { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
