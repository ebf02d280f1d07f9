/*
 * Chat command kinds, serializable as a data contract; each request class under Commands reports
 * one of them through its ChatCommandType property.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatCommandType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        HeartBeat,

        /// <summary>
        /// No member has value 2: SendMessage is fixed at 3, so CreateGroup through
        /// MarkMessagesAsRead follow as 4 to 9.
        /// </summary>
        [EnumMember]
        SendMessage = 3,

        [EnumMember]
        CreateGroup,

        [EnumMember]
        RemoveGroup,

        [EnumMember]
        UpdateGroup,

        [EnumMember]
        ChangeMembership,

        [EnumMember]
        ChangeUserStatus,

        [EnumMember]
        MarkMessagesAsRead
    }
}
