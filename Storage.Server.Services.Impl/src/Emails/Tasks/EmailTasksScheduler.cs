/*
 * Workers share two concurrent queues of slots: every enqueue releases _available once,
 * DequeueAsync waits on that semaphore, takes urgent slots before regular ones, and drops slots
 * that are already processing. A separate one-permit _wake semaphore lets Wake cut short a
 * WaitForWakeAsync pause, and HeavyGate caps heavy work.
 */
using System.Collections.Concurrent;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Планировщик работ процессинга почты.
/// <para>Срочные слоты выбираются раньше обычных. Число одновременных тяжёлых работ ограничивает <see cref="HeavyGate"/>.</para>
/// </summary>
public sealed class EmailTasksScheduler : IDisposable
{
    /// <summary>Срочные слоты.</summary>
    private readonly ConcurrentQueue<EmailTasksSlot> _urgent = new();

    /// <summary>Обычные слоты.</summary>
    private readonly ConcurrentQueue<EmailTasksSlot> _regular = new();

    /// <summary>Сигнал воркеру: в очереди есть слот.</summary>
    private readonly SemaphoreSlim _available = new(0);

    /// <summary>Будильник: прерывает ожидание <see cref="WaitForWakeAsync"/> до истечения таймаута.</summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    public EmailTasksScheduler(int maxHeavyWorkers)
    {
        // At least one heavy permit: 0 or a negative value becomes 1.
        var heavyWorkers = Math.Max(1, maxHeavyWorkers);
        HeavyGate = new SemaphoreSlim(heavyWorkers, heavyWorkers);
    }

    public SemaphoreSlim HeavyGate { get; }

    /// <summary>
    /// A snapshot only; another worker may take the last permit right after this returns true.
    /// </summary>
    public bool CanStartHeavy => HeavyGate.CurrentCount > 0;

    public int RegularCount => _regular.Count;

    public void EnqueueUrgent(EmailTasksSlot slot)
    {
        slot.MarkUrgentQueued();
        _urgent.Enqueue(slot);
        _available.Release();
    }

    public void EnqueueRegular(EmailTasksSlot slot)
    {
        _regular.Enqueue(slot);
        _available.Release();
    }

    public async Task<EmailTasksSlot> DequeueAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Urgent first; if both queues are empty for this permit, it is dropped and the loop
            // waits again.
            if (!_urgent.TryDequeue(out var slot) && !_regular.TryDequeue(out slot))
            {
                continue;
            }

            // A slot whose TryStartProcessing fails is discarded, not re-queued.
            if (slot.TryStartProcessing())
            {
                return slot;
            }
            // Слот уже обрабатывается — берём следующий.
        }
    }

    public void Wake()
    {
        try
        {
            // Release past the maximum of 1 throws SemaphoreFullException, so repeated Wake calls
            // before a wait collapse into one wake-up.
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // Будильник уже заведён.
        }
    }

    public Task WaitForWakeAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => _wake.WaitAsync(timeout, cancellationToken);

    public void Dispose()
    {
        _available.Dispose();
        _wake.Dispose();
        HeavyGate.Dispose();
    }
}
