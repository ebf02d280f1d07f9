/*
 * Wraps a single ShareEntityRequest, in the same shape as ShareFileMessage.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class ShareFolderMessage
{
    public ShareEntityRequest Request { get; set; }
}
