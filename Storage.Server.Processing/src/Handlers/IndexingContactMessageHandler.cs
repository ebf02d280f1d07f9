/*
 * Indexes contacts for search. Messages with 50 or more contacts are indexed at once on the
 * calling thread. Smaller ones are appended to a static buffer that a background thread, started
 * in the constructor, drains. The buffer and its lock are static and so shared by every instance,
 * while each instance runs its own drain thread until Dispose clears the run flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Processing.Handlers;

public sealed class IndexingContactMessageHandler : IMessageHandler<IndexingContactMessage>, IDisposable
{
    /// <summary>
    /// Shared by all instances and changed only under _lock. The 200 is just the initial capacity.
    /// </summary>
    private static readonly List<Contact> _buffer = new(200);
    private static readonly object _lock = new();

    private readonly IContactsIndexingService _contactsIndexingService;
    private readonly ILogger _logger;
    private readonly Thread _thread;
    private bool _isStart;

    public IndexingContactMessageHandler(IContactsIndexingService contactsIndexingService, ILoggerFactory factory)
    {
        _isStart = true;
        _contactsIndexingService = contactsIndexingService;
        _logger = factory.CreateLogger<IndexingContactMessageHandler>();
        _thread = new Thread(Process);
        _thread.Start();
    }

    public void Handle(IndexingContactMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));
        
        // For example, 49 contacts are buffered, while 50 go straight to the indexing service.
        if (message.Contacts.Count < 50)
        {
            lock (_lock)
            {
                _buffer.AddRange(message.Contacts);
            }
        }
        else
        {
            _contactsIndexingService.Index(message.Contacts);
        }
    }

    private void Process()
    {
        // Sleep multiplier. It grows by one on each empty pass up to 5, so an idle loop waits 2,
        // 3, 4 and then 5 seconds. It is not reset when items arrive.
        var i = 1;
        while (_isStart)
        {
            try
            {
                if (_buffer.Count > 0)
                {
                    List<Contact> items = null;
                    lock (_lock)
                    {
                        // Checked again inside the lock because the count above is read without
                        // it.
                        if (_buffer.Count > 0)
                        {
                            // The buffer is copied and cleared under the lock, so new contacts can
                            // be added while the copy is indexed outside it.
                            items = _buffer.ToList();
                            _buffer.Clear();
                        }
                    }

                    if (items != null)
                    {
                        try
                        {
                            _contactsIndexingService.Index(items);
                        }
                        catch (Exception ex)
                        {
                            // A failed batch goes back to the front of the buffer, so the pass
                            // after the sleep below indexes it again.
                            lock (_lock)
                            {
                                _buffer.InsertRange(0, items);
                            }
                            _logger.LogError(ex, "{ExMessage}", ex.Message);
                        }
                    }
                }
                else if (i < 5)
                {
                    i++;
                }

                Thread.Sleep(i * 1000);
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop keeps going.
                _logger.LogError(ex, "{ExMessage}", ex.Message);
            }
        }
    }

    public void Dispose()
    {
        // This only clears the flag. The thread exits after its current sleep, when the loop
        // condition is read again.
        _isStart = false;
    }
}
