/*
 * User presence states with explicit values; Undefined is -1, so the zero default means Offline.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatSessionStatus
    {
        [EnumMember]
        Undefined = -1,

        [EnumMember]
        Offline = 0,

        [EnumMember]
        Online = 1,

        [EnumMember]
        DoNotDisturb = 2
    }
}
