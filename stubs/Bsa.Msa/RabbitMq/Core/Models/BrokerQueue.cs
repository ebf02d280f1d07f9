// Stand-in for the outside library Bsa.Msa (not served by any package registry): a named queue of the
// in-process bus that holds messages no handler listens for (read by GetMessageExchange, cleared by Purge).

using System.Collections.Concurrent;
using Bsa.Msa.RabbitMq.Core.Message;

namespace Bsa.Msa.RabbitMq.Core.Models;

/// <summary>
/// A named queue holding messages until they are taken. It keeps at most <see cref="MaxLength"/> messages;
/// beyond that the oldest are dropped.
/// </summary>
public sealed class BrokerQueue
{
    public const int MaxLength = 10000;

    private readonly ConcurrentQueue<MessageEnvelope> _messages = new();

    public BrokerQueue(string name, bool autoDelete)
    {
        Name = name;
        AutoDelete = autoDelete;
    }

    public string Name { get; }

    /// <summary>Whether the queue goes away once emptied by a reader.</summary>
    public bool AutoDelete { get; }

    public int Count => _messages.Count;

    /// <summary>Adds a message; returns how many old messages were dropped to stay within <see cref="MaxLength"/>.</summary>
    public int Enqueue(MessageEnvelope envelope)
    {
        _messages.Enqueue(envelope);
        var dropped = 0;
        while (_messages.Count > MaxLength && _messages.TryDequeue(out _))
        {
            dropped++;
        }

        return dropped;
    }

    /// <summary>Takes the oldest message that has not expired; expired ones are dropped on the way.</summary>
    public bool TryDequeue(out MessageEnvelope envelope)
    {
        var now = DateTime.UtcNow;
        while (_messages.TryDequeue(out envelope))
        {
            if (!envelope.IsExpired(now))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Drops every message; returns how many there were.</summary>
    public int Purge()
    {
        var count = 0;
        while (_messages.TryDequeue(out _))
        {
            count++;
        }

        return count;
    }
}
