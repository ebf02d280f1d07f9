using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Services.Chats.Entities;

namespace Storage.Server.Services.Chats;

/// <summary>
/// Расширения для звонков
/// </summary>
public static class CallRoomExtensions
{
    /// <summary>
    /// Преобразование к сущности звонка 2.0
    /// </summary>
    public static CallEntity ToCallEntity(this CallRoom src) => new() 
    {
        ChatCallId = src.RoomUid + "_" + src.CallUid,
        GroupUid = src.RoomUid,
        CallUid = src.CallUid,
        CallType = ToCallType(src.CallType),
        Created = src.CreateTime,
        InitiatorId = src.InitiatorId,
        Ended = null,
    };

    /// <summary>
    /// Преобразование к типу звонка в чате
    /// </summary>
    public static CallChatTypes ToCallChatTypes(this CallType callType) => callType switch
    {
        CallType.Instant => CallChatTypes.Instant,
        CallType.Residue => CallChatTypes.Rag,
        CallType.InstantAudio => CallChatTypes.InstantAudio,
        CallType.ResidueAudio => CallChatTypes.RagAudio,

        _ => CallChatTypes.Instant
    };

    /// <summary>
    /// Преобразование к типу звонка
    /// </summary>
    public static CallType ToCallType(this CallChatTypes src) => src switch
    {
        CallChatTypes.Instant => CallType.Instant,
        CallChatTypes.Rag => CallType.Residue,
        CallChatTypes.InstantAudio => CallType.InstantAudio,
        CallChatTypes.RagAudio => CallType.ResidueAudio,

        _ => default
    };
}
