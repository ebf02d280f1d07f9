/*
 * Schedules delayed sending of email messages by keeping an in-memory queue of message ids and
 * send times, and handing due messages to the outbox service on a dedicated thread started in the
 * constructor. Put only appends to a lock-protected buffer. Each cycle the worker swaps that
 * buffer with _added, merges it into _queue by message id, then takes due entries, rechecks them
 * in the repository and enqueues the ones still due. The whole queue is reloaded from the
 * repository at start, after each refresh interval and after any error in a cycle. Dispose signals
 * a stop event and waits up to two minutes for the thread.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <inheritdoc cref="IEmailTimeSentService"/>
public sealed class EmailTimeSentService: IEmailTimeSentService,
    IDisposable
{
    /// <summary>
    /// Values in milliseconds. The heartbeat is how long each cycle waits on the stop event before
    /// doing its work.
    /// </summary>
    private const int DefaultHeartbeatInterval = 1000;
    private const int DefaultThreadSleepIntervalOnFault = 10000;
    private const int DefaultMaxFaultCount = 5;
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromHours(1d);

    private readonly ISystemClock _clock;
    private readonly Thread _thread;
    private readonly ILogger _logger;
    private readonly IEmailTimeSentRepository _repository;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEmailMessageOutboxService _emailMessageOutBoxService;
    private readonly int _heartbeatInterval;
    private readonly int _threadSleepIntervalOnFault;
    private readonly int _maxFaultCount;
    private readonly TimeSpan _refreshInterval;
    private DateTime _nextRefreshTime;
    /// <summary>
    /// Cleared by Dispose. The loop also leaves through the stop event check, which usually fires
    /// first.
    /// </summary>
    private bool _isRun = true;
    private readonly ManualResetEvent _stop = new(false);
    private readonly object _lockBuffer = new();
    /// <summary>
    /// Read and changed only by the worker thread, so no lock guards it.
    /// </summary>
    private readonly ResizableItemsArray _queue = new(1024);
    /// <summary>
    /// _buffer receives items from Put callers under _lockBuffer, and _added is the worker's
    /// staging list. The two are exchanged by reference, never copied.
    /// </summary>
    private ResizableItemsArray _buffer = new(512);
    private ResizableItemsArray _added = new(512);
    private readonly bool _isEnabledRefresh = true;

    /// <inheritdoc />
    public EmailTimeSentService(
        ISystemClock clock,
        ILogger<EmailTimeSentService> logger,
        IEmailTimeSentRepository repository,
        ISessionProvider sessionProvider,
        IConfiguration configuration,
        IEmailMessageOutboxService emailMessageOutBoxService)
    {
        _clock = clock;
        _logger = logger;
        _repository = repository;
        _sessionProvider = sessionProvider;
        _emailMessageOutBoxService = emailMessageOutBoxService;
        // Each setting falls back to its constant when the key is absent. RefreshInterval is read
        // as a TimeSpan, and the others as integer milliseconds.
        _heartbeatInterval = configuration.GetValue("EmailTimeSentService:HeartbeatInterval", DefaultHeartbeatInterval);
        _threadSleepIntervalOnFault = configuration.GetValue(
            "EmailTimeSentService:ThreadSleepIntervalOnFault", DefaultThreadSleepIntervalOnFault);
        _maxFaultCount = configuration.GetValue("EmailTimeSentService:MaxFaultCount", DefaultMaxFaultCount);
        _refreshInterval = configuration.GetValue("EmailTimeSentService:RefreshInterval", DefaultRefreshInterval);

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation(
                @"start {Name} with parameters: 
_heartbeatInterval:{_heartbeatInterval}
 _threadSleepIntervalOnFault:{_threadSleepIntervalOnFault}
_maxFaultCount{_maxFaultCount}
_refreshInterval:{_refreshInterval}", GetType().Name,
                _heartbeatInterval, _threadSleepIntervalOnFault, _maxFaultCount, _refreshInterval);
        // Starting the thread here means the first LoadFromDb runs on the worker as soon as the
        // service is constructed.
        _thread = new Thread(Work);
        _thread.Start();
    }

    /// <inheritdoc />
    public void Put(long messageId, long userId, DateTime time)
    {
        // Each call adds a new item. Merging with an already queued entry for the same MessageId
        // happens later on the worker, in PreProcess.
        Put(new EmailTimeSentItem { SendTime = time, MessageId = messageId });
    }

    /// <inheritdoc />
    public void Refresh()
    {
    }

    private void Put(EmailTimeSentItem item)
    {
        // The lock orders this Add against the worker's buffer swap, so an item lands either
        // before or after the swap and is never lost in between.
        lock(_lockBuffer)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug("Added message {ItemMessageId};{ItemSendTime}", item.MessageId, item.SendTime);
            _buffer.Add(item);
        }
    }
    private void Work()
    {
        _logger.LogInformation("Call load from db");
        // Allocated once and reused every cycle, and cleared after each use inside ProcessQueue.
        var selected = new ResizableArray<long>(64);
        var sent = new ResizableArray<long>(64);
        LoadFromDb();
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Try Add _refreshInterval {RefreshInterval}", _refreshInterval);

        try
        {
            // If this throws, _nextRefreshTime keeps DateTime.MinValue, so the first check in the
            // loop triggers a reload.
            _nextRefreshTime = _clock.UtcNow.UtcDateTime.Add(_refreshInterval);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
        }

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Work start: {IsRun}", _isRun);
        while(_isRun)
        {
            try
            {
                // WaitOne returns true once Dispose sets the event, and otherwise times out after
                // _heartbeatInterval. A cycle therefore lasts about the heartbeat plus the fixed
                // Sleep at the end of the loop.
                if (_stop.WaitOne(_heartbeatInterval))
                {
                     _logger.LogInformation("Exit from processing");
                    break;
                }

                if (_isEnabledRefresh)
                {
                    if (_nextRefreshTime <= _clock.UtcNow.UtcDateTime)
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("Start refresh from DB");
                        LoadFromDb();
                        _nextRefreshTime = _clock.UtcNow.UtcDateTime.Add(_refreshInterval);
                    }
                }

                if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("Continue processing; _queue:{QueueCount};_added:{AddedCount};{BufferCount}",
                        _queue.Count, _added.Count, _buffer.Count);

                lock(_lockBuffer)
                {
                    // Swapping makes the filled buffer the worker's _added and gives producers the
                    // emptied list, so PreProcess can read _added without holding the lock.
                    if (_buffer.Count > 0)
                    {
                        var temp = _buffer;
                        _buffer = _added;
                        _added = temp;
                    }
                }

                PreProcess();
                if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("PreProcess processing; _queue:{QueueCount};_added:{AddedCount};{BufferCount}",
                        _queue.Count, _added.Count, _buffer.Count);
                // Clearing here guarantees that the list handed back to producers at the next swap
                // starts empty.
                _added.Clear();

                ProcessQueue(selected, sent);
                if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("ProcessQueue processing; _queue:{QueueCount};_added:{AddedCount};{BufferCount}",
                        _queue.Count, _added.Count, _buffer.Count);

            }
            catch(Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                // Reloading rebuilds _queue from the repository, which restores entries this cycle
                // had already taken out as due.
                LoadFromDb();
            }
            Thread.Sleep(DefaultHeartbeatInterval);
        }
        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Work end: {IsRun}", _isRun);
    }

    private void PreProcess()
    {
        // Merges by MessageId, so a newer Put for a queued message replaces its SendTime instead
        // of adding a duplicate. When id 7 is put twice in one cycle, the first copy is appended
        // and the second updates it, so the last time wins.
        for(int i = 0; i < _added.Count; i++)
        {
            var item = _added[i];
            if (item == null)
            {
                continue;
            }
            var found = false;
            for(int j = 0; j < _queue.Count; j++)
            {
                var queueItem = _queue[j];
                if (queueItem != null && queueItem.MessageId == item.MessageId)
                {
                    queueItem.SendTime = item.SendTime;
                    found = true;
                    break;
                }
            }

            if (!found)
                _queue.Add(item);
        }
    }

    private void ProcessQueue(ResizableArray<long> selected, ResizableArray<long> sent)
    {
        // Due entries are set to null in place so the loop indexes stay valid, and Compact removes
        // the nulls afterwards.
        if (_queue.Count > 0)
        {
            var now = _clock.UtcNow.UtcDateTime;

            for(int i = 0; i < _queue.Count; i++)
            {
                var item =_queue[i];
                if (item != null)
                {
                    if (item.SendTime <= now)
                    {
                        selected.Add(item.MessageId);
                        _queue[i] = null!;
                    }
                }
            }
            if (selected.Count > 0)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Пора отправить сообщений: {SelectedCount}",selected.Count);

                using var context = _sessionProvider.Get();
                // The repository copy is authoritative: cancelled items are skipped, and ids
                // missing from the result are dropped from the schedule.
                var items = _repository.GetItems(selected.Items, context);
                foreach(var item in items)
                {
                    if (item.IsCancelled)
                    {
                        continue;
                    }
                    // The same now as the selection pass. Items whose stored SendTime is later are
                    // put back through the buffer, so they rejoin the queue on a later cycle with
                    // their new time.
                    if (item.SendTime <= now)
                    {
                        sent.Add(item.MessageId);
                    }
                    else
                    {
                        Put(item);
                    }
                }
                if (sent.Count > 0)
                {
                    _emailMessageOutBoxService.EnqueueSend(sent.Items);
                    sent.Clear();
                }

                selected.Clear();
                // Runs only when something was selected, because only then were slots set to null.
                _queue.Compact();
            }
        }
    }

    /// <summary>
    /// Replaces the whole queue with every stored item ordered by SendTime. After each failure it
    /// sleeps _threadSleepIntervalOnFault and retries. With MaxFaultCount 5, the sixth failure
    /// makes faultCount 6, which exceeds 5, so it gives up and leaves the queue empty, since Clear
    /// ran before the failed read.
    /// </summary>
    private void LoadFromDb()
    {
        var faultCount = 0;
        bool done = false;
        while(!done)
        {
            try
            {
                _queue.Clear();
                var items = _repository.GetAllEmailTimeSentItems()
                    .OrderBy(x => x.SendTime)
                    .ToArray();

                _queue.AddRange(items);
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Load from DB: {QueueCount}", _queue.Count);
                done = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                Thread.Sleep(_threadSleepIntervalOnFault);

                if (++faultCount > _maxFaultCount)
                {
                    _logger.LogCritical("Failed to load the dispatch queue from the database");
                    return;
                }
            }
        }

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Done Load from DB: {QueueCount}", _queue.Count);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag and event stop the loop at its next check, then Join waits up to two minutes
        // for the worker to end.
        _isRun = false;
        _stop.Set();
        _stop.Dispose();
        _thread.Join(new TimeSpan(hours: 0,minutes: 2,seconds: 0));
    }
}

/// <summary>
/// Growable array whose backing store is the protected Array field. Count tracks the used prefix,
/// and the indexer reaches any slot of the backing array.
/// </summary>
class ResizableArray<T>
{
    protected T[] Array;
    protected int _count;
    public ResizableArray(int capacity)
    {
        Array = new T[capacity];
    }

    public int Count => _count;

    public T this[int index]
    {
        get => Array[index];
        set => Array[index] = value;
    }

    public void Add(T item)
    {
        if (_count == Array.Length)
            System.Array.Resize(ref Array, Array.Length * 2);

        Array[_count++] = item;
    }
    public void AddRange(T[] items)
    {
        if (_count + items.Length > Array.Length)
            System.Array.Resize(ref Array, _count + items.Length);

        System.Array.Copy(items, 0, Array, _count, items.Length);
        _count += items.Length;
    }

    /// <summary>
    /// The range expression allocates a new array of the used prefix, so callers get a snapshot
    /// that later changes do not affect.
    /// </summary>
    public T[] Items => Array[.._count];

    public void Clear()
    {
        // Resetting the used slots to default releases references to the items, not just the
        // count.
        for (int i = 0; i < _count; i++)
        {
            Array[i] = default!;
        }
        _count = 0;
    }
}

class ResizableItemsArray : ResizableArray<EmailTimeSentItem>
{
    public ResizableItemsArray(int capacity) : base(capacity)
    {
    }

    /// <summary>
    /// Removes null slots in place while keeping the order of the remaining items. Example: [A,
    /// null, B, null, C] becomes [A, B, C] with count 3. B moves to index 1 and C to index 2, and
    /// their old slots are set to null.
    /// </summary>
    public void Compact()
    {
        int emptyIndex = 0;
        bool hasEmptyIndex = false;
        int newCount = 0;

        for (int i = 0; i < _count; i++)
        {
            if (Array[i] == null)
            {
                if (!hasEmptyIndex)
                {
                    hasEmptyIndex = true;
                    emptyIndex = i;
                }
            }
            else
            {
                newCount++;

                if (hasEmptyIndex)
                {
                    Array[emptyIndex++] = Array[i];
                    Array[i] = null!;
                }
            }
        }

        _count = newCount;
    }
}
