/*
 * Kinds of chat message carried in CommonChatMessage.Type; the members named like HTTP statuses
 * use the matching HTTP status code numbers.
 */
namespace Storage.Server.ChatServer.Services.Entities;

public enum ChatMessageType
{
    Auth = 1,
    Bind = 2,
    Lists = 3,
    Message = 4,
    Correspondence = 5,
    Receive = 7,
    Retrieve = 8,
    Received = 10,
    History = 11,
    DocumentOpen = 12,
    DocumentClosed = 13,
    DocumentChanged = 14,
    DocumentNotification = 15,
    CloseConnection = 16,
    AnonymousUser = 50,
    Unauthorized = 401,
    BadRequest = 400,
    NotAccept = 406,
    Ok = 200,
    InternalServerError = 500
}
