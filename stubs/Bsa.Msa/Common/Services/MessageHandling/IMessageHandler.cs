// Stand-in for the outside library Bsa.Msa (not served by any package registry): the message handler contract
// that the handlers of the project implement (void Handle(TMessage)).

namespace Bsa.Msa.Common.Services.MessageHandling;

/// <summary>
/// Handles messages of one type. The bus creates the handler from the container for every message, on a
/// worker thread. An exception thrown from <see cref="Handle"/> makes the bus log it and deliver the message
/// again (see the handler's "retryCount"), then move it to the "&lt;endpoint&gt;.error" queue.
/// </summary>
public interface IMessageHandler<in TMessage>
{
    void Handle(TMessage message);
}
