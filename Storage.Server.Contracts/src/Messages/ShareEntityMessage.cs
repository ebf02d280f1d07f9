/*
 * Wraps a single ShareEntityRequest; ShareFileMessage and ShareFolderMessage have the same shape.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class ShareEntityMessage
{
    public ShareEntityRequest Request { get; set; }
}
