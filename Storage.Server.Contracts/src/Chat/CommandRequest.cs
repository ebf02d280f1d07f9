/*
 * Data contract for a chat command, with its type kept in a backing field behind a virtual
 * property, plus the sender's unique id.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public class CommandRequest
    {
        private ChatCommandType _chatCommandType;

        [DataMember]
        public virtual ChatCommandType ChatCommandType { get => _chatCommandType; set => _chatCommandType = value; }

        [DataMember]
        public string SenderUniqueId { get; set; }
    }
}
