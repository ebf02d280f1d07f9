/*
 * Extends DeleteUserMessage with an optional TransferUserId. Null means no transfer user is given.
 */
namespace Storage.Server.Services.Messages
{
    public class DeleteMoveDirectoryMessage : DeleteUserMessage
    {
        public long? TransferUserId { get; set; }
    }
}
