/*
 * Addressee kind for chat messages, as in ChatMessageEntity.ToType; Undefined is zero.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatMemberType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        User,

        [EnumMember]
        Group
    }
}
