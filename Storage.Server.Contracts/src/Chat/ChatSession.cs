/*
 * Data contract for a chat session, identified by Id, linking one chat user as its member with a
 * virtual, overridable session status.
 */
using System.Runtime.Serialization;
using Storage.Server.Contracts.Models;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public class ChatSession : IIdentifyed
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public ChatUser Member { get; set; }

        [DataMember]
        public virtual ChatSessionStatus Status { get; set; }
    }
}
