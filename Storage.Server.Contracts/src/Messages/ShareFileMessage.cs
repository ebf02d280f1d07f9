/*
 * Wraps a single ShareEntityRequest, in the same shape as ShareEntityMessage.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class ShareFileMessage
{
    public ShareEntityRequest Request { get; set; }
}
