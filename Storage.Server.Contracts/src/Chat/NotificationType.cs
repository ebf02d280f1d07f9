/*
 * Notification kinds, data-contract serializable and numbered by position from Undefined at 0 to
 * CommandSuccess at 11, so inserting a member shifts every later value.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum NotificationType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        TokenInvalid,

        [EnumMember]
        CommandError,

        [EnumMember]
        MessageSentResult,

        [EnumMember]
        RoomCreatedResult,

        [EnumMember]
        IncomeMessage,

        [EnumMember]
        StatusChanged,

        [EnumMember]
        MemberChanged,

        [EnumMember]
        MessageChanged,

        [EnumMember]
        MembershipChanged,

        [EnumMember]
        UnreadMessagesCountChanged,

        [EnumMember]
        CommandSuccess
    }
}
