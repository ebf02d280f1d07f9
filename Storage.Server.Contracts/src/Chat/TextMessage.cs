/*
 * Data contract for a text message, identified by Id, carrying its send time, the sender's id and
 * name, and the message text.
 */
using System;
using Storage.Server.Contracts.Chat.Entities;
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public class TextMessage : IIdentifyed
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public DateTime SendTime { get; set; }

        [DataMember]
        public long SenderId { get; set; }
        [DataMember]
        public string SenderName { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
