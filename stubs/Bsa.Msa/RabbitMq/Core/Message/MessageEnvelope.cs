// Stand-in for the outside library Bsa.Msa (not served by any package registry): a message as it travels
// through the in-process bus (body, queue, expiry, delivery attempts).

namespace Bsa.Msa.RabbitMq.Core.Message;

/// <summary>A message on its way to a queue or handler.</summary>
public sealed class MessageEnvelope
{
    public MessageEnvelope(object body, string queueName, int? ttlMilliseconds = null)
    {
        Body = body;
        QueueName = queueName;
        EnqueuedUtc = DateTime.UtcNow;
        ExpiresUtc = ttlMilliseconds is > 0 ? EnqueuedUtc.AddMilliseconds(ttlMilliseconds.Value) : null;
    }

    /// <summary>The message itself (the bus's own copy).</summary>
    public object Body { get; }

    /// <summary>Queue the message was put on.</summary>
    public string QueueName { get; }

    public DateTime EnqueuedUtc { get; }

    /// <summary>When the message stops being valid (from the send's ttl); null means never.</summary>
    public DateTime? ExpiresUtc { get; }

    /// <summary>Deliveries made so far.</summary>
    public int Attempts { get; internal set; }

    /// <summary>Text of the last failure, for messages moved to an error queue.</summary>
    public string LastError { get; internal set; }

    public bool IsExpired(DateTime utcNow) => ExpiresUtc.HasValue && ExpiresUtc.Value <= utcNow;
}
