using System.Globalization;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Services.Locks;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Потокобезопасная очередь задач на один ящик (почтовый ящик пользователя или клиента).
/// Хранит только Id писем на отправку и фоновые задачи.
/// Срочные задачи: отправка писем, получение писем, синхронизация папок; фоновые — задачи из очереди heavy.
/// </summary>
public sealed class EmailTasksSlot
{
    private readonly Queue<long> _sendItemIds = new();
    /// <summary>
    /// Ids stay here after TakeSendItems until ForgetSendItems. Re-adding an id that was taken but
    /// not yet forgotten is skipped as a duplicate.
    /// </summary>
    private readonly HashSet<long> _knownSendItemIds = new();

    private readonly Queue<EmailBackgroundTask> _heavyTasks = new();
    /// <summary>
    /// Like the send ids, a background task id stays known after TakeHeavyTask until
    /// ForgetBackgroundTask. Re-adding it in the meantime is ignored.
    /// </summary>
    private readonly HashSet<long> _knownBackgroundTaskIds = new();

    private bool _needFetchInbox;
    private bool _needSyncFolders;

    public EmailTasksSlot(EmailSlotType type, long userEmailId, long customerId)
    {
        Type = type;
        UserEmailId = userEmailId;
        CustomerId = customerId;
    }

    /// <summary>Тип ящика слота.</summary>
    public EmailSlotType Type { get; }

    public long UserEmailId { get; }

    public long CustomerId { get; }

    /// <summary>Id ящика: для ящика клиента — CustomerId, иначе — UserEmailId.</summary>
    public long MailboxId => Type != EmailSlotType.CustomerEmail ? UserEmailId : CustomerId;

    /// <summary>Текущая фоновая задача ящика. Нет — null.</summary>
    public EmailTask? CurrentHeavyTask { get; set; }

    /// <summary>Текущая задача синхронизации ящика. Нет — null.</summary>
    public EmailTask? CurrentSyncTask { get; set; }

    /// <summary>Нет ни активной задачи, ни постановки в очередь пула — можно создавать новую задачу.</summary>
    public bool IsIdle
    {
        get
        {
            lock (_sync)
                return !_queued && !_processing;
        }
    }

    /// <summary>Есть срочная работа (отправка, получение, синхронизация).</summary>
    public bool HasUrgentWork
    {
        get
        {
            lock (_sync)
                return HasUrgentWorkUnsafe();
        }
    }

    /// <summary>Есть письма на отправку.</summary>
    public bool HasSendItems
    {
        get
        {
            lock (_sync)
                return _sendItemIds.Count > 0;
        }
    }

    /// <summary>Есть фоновая работа.</summary>
    public bool HasHeavyWork
    {
        get
        {
            lock (_sync)
                return _heavyTasks.Count > 0 || CurrentHeavyTask != null;
        }
    }

    /// <summary>Добавляет письма на отправку в конец очереди. Дубликаты Id пропускает. Возвращает число добавленных.</summary>
    public int AddSendItems(IEnumerable<long> sendItemIds)
    {
        var added = 0;

        lock (_sync)
        {
            foreach (var sendItemId in sendItemIds)
                if (_knownSendItemIds.Add(sendItemId))
                {
                    _sendItemIds.Enqueue(sendItemId);
                    added++;
                }
        }

        return added;
    }

    /// <summary>Добавляет фоновые задачи в конец очереди. Дубликаты Id пропускает.</summary>
    public void AddBackgroundTasks(IEnumerable<EmailBackgroundTask> tasks)
    {
        lock (_sync)
        {
            foreach (var task in tasks)
                if (_knownBackgroundTaskIds.Add(task.Id))
                    _heavyTasks.Enqueue(task);
        }
    }

    /// <summary>Ожидает получения писем с сервера (срочная работа, флаг сбрасывается при его получении).</summary>
    public bool HasFetchInboxRequest
    {
        get
        {
            lock (_sync)
                return _needFetchInbox;
        }
    }

    public bool HasSyncFoldersRequest
    {
        get
        {
            lock (_sync)
                return _needSyncFolders || CurrentSyncTask != null;
        }
    }

    /// <summary>Даёт слоту срочную работу "получить письма с сервера".</summary>
    public void RequestFetchInbox()
    {
        lock (_sync)
            _needFetchInbox = true;
    }

    /// <summary>
    /// Ставит слот в очередь пула, сохраняя <paramref name="lockHandle"/>.
    /// Нет работы / уже в очереди / идёт обработка — false.
    /// Владение lockHandle переходит слоту при true; иначе вызывающий обязан освободить его сам.
    /// </summary>
    /// <param name="allowHeavy">true — в расчёт берётся и фоновая работа.</param>
    public bool TryEnqueue(LockHandle lockHandle, bool allowHeavy)
    {
        lock (_sync)
        {
            // When this returns false, the handle stays with the caller, who must release it.
            if (_queued || _processing)
                return false;

            // && binds tighter than ||. Heavy work counts only when allowHeavy is true, while
            // urgent work always counts.
            if (!(HasUrgentWorkUnsafe() || allowHeavy && (_heavyTasks.Count > 0 || CurrentHeavyTask != null)))
                return false;

            _lockHandle = lockHandle;
            _queued = true;

            return true;
        }
    }

    /// <summary>Обработчик забрал слот из очереди — помечает его как исполняемый.</summary>
    public void StartProcessing()
    {
        lock (_sync)
        {
            // Unlike TryStartProcessing, this does not check _lockLost or whether the slot was
            // queued.
            _queued = false;
            _inUrgentQueue = false;
            _processing = true;
        }
    }

    /// <summary>
    /// Обработчик пула забрал слот из очереди — помечает как исполняемый, но сперва проверяет,
    /// не потеряна ли блокировка. Если потеряна — подготовленная работа сбрасывается.
    /// </summary>
    /// <returns>
    /// true — задача запускается; false — слот не в очереди или блокировка уже потеряна.
    /// </returns>
    public bool TryStartProcessing()
    {
        lock (_sync)
        {
            if (!_queued)
                return false;

            // The lock can be lost while the slot waits in the pool. In that case the slot leaves
            // the queue with its work dropped instead of being started without the lock.
            if (_lockLost)
            {
                _queued = false;
                _inUrgentQueue = false;
                AbandonUnsafe();

                return false;
            }

            _queued = false;
            _inUrgentQueue = false;
            _processing = true;

            return true;
        }
    }

    /// <summary>
    /// Помечает слот, стоящий в обычной очереди, как срочный.
    /// </summary>
    /// <returns>true — слот помечен срочным. false — слот не в очереди либо уже срочный.</returns>
    public bool TryPromoteToUrgent()
    {
        lock (_sync)
        {
            // Only a slot currently queued and not yet urgent can be promoted. This stops it from
            // being placed in the urgent queue twice.
            if (!_queued || _inUrgentQueue)
                return false;

            _inUrgentQueue = true;

            return true;
        }
    }

    /// <summary>
    /// Помечает слот как стоящий в очереди срочных.
    /// </summary>
    public void MarkUrgentQueued()
    {
        // Unlike TryPromoteToUrgent, this sets the mark unconditionally, without checking _queued.
        lock (_sync)
            _inUrgentQueue = true;
    }

    /// <summary>Забирает до max писем на отправку из головы очереди. Пустой список — писем нет.</summary>
    public List<long> TakeSendItems(int max)
    {
        var result = new List<long>();

        lock (_sync)
        {
            // A max of zero or less returns an empty list and leaves the queue untouched.
            while (result.Count < max && _sendItemIds.Count > 0)
                result.Add(_sendItemIds.Dequeue());
        }

        return result;
    }

    /// <summary>Забывает Id обработанных писем.</summary>
    public void ForgetSendItems(IEnumerable<long> sendItemIds)
    {
        lock (_sync)
        {
            foreach (var sendItemId in sendItemIds)
                _knownSendItemIds.Remove(sendItemId);
        }
    }

    /// <summary>Очищает очередь писем на отправку.</summary>
    public void DropSendItems()
    {
        lock (_sync)
        {
            while (_sendItemIds.Count > 0)
                _knownSendItemIds.Remove(_sendItemIds.Dequeue());
        }
    }

    /// <summary>Пауза отправки. Пауза продлевается только до более позднего момента.</summary>
    public void PauseSending(DateTime until)
    {
        lock (_sync)
        {
            // The pause never shortens. Example: paused until 10:05, a call with 10:01 keeps
            // 10:05, and a call with 10:10 moves it to 10:10.
            if (until > _sendingPausedUntil)
                _sendingPausedUntil = until;
        }
    }

    /// <summary>На паузе ли отправка.</summary>
    public bool IsSendingPaused(DateTime now)
    {
        lock (_sync)
            return _sendingPausedUntil > now;
    }

    public void PauseHeavy(DateTime until)
    {
        lock (_sync)
        {
            if (until > _heavyPausedUntil)
                _heavyPausedUntil = until;
        }
    }

    public bool IsHeavyPaused(DateTime now)
    {
        lock (_sync)
            return _heavyPausedUntil > now;
    }

    /// <summary>Запрашивает срочную синхронизацию папок.</summary>
    public void RequestSyncFolders()
    {
        lock (_sync)
            _needSyncFolders = true;
    }

    /// <summary>Забирает запрос синхронизации папок. false — запроса нет.</summary>
    public bool TakeSyncFolders()
    {
        lock (_sync)
        {
            var result = _needSyncFolders;
            // Reading and clearing happen under one lock, so only one caller receives true for a
            // single request.
            _needSyncFolders = false;

            return result;
        }
    }

    /// <summary>Забирает запрос срочного чтения писем. false — запроса нет.</summary>
    public bool TakeFetchInbox()
    {
        lock (_sync)
        {
            var result = _needFetchInbox;
            // Reading and clearing happen under one lock, so concurrent callers cannot both take
            // the same fetch request.
            _needFetchInbox = false;
            return result;
        }
    }

    /// <summary>Берёт фоновую задачу из начала очереди. null — фоновой работы нет.</summary>
    public EmailBackgroundTask? TakeHeavyTask()
    {
        lock (_sync)
            return _heavyTasks.Count > 0 ? _heavyTasks.Dequeue() : null;
    }

    /// <summary>Забывает Id обработанной фоновой задачи.</summary>
    public void ForgetBackgroundTask(long backgroundTaskId)
    {
        lock (_sync)
            _knownBackgroundTaskIds.Remove(backgroundTaskId);
    }

    /// <summary>
    /// Обработчик закончил обработку слота.
    /// </summary>
    /// <returns>
    /// true — осталась срочная работа, слот остаётся в очереди срочных без освобождения блокировки.
    /// false — слот освобождён (блокировка отпущена или потеряна).
    /// </returns>
    public bool CompleteProcessing()
    {
        LockHandle? handle;

        lock (_sync)
        {
            _processing = false;

            // A lost lock is dropped without calling Release. The handle is discarded together
            // with all pending work.
            if (_lockLost)
            {
                AbandonUnsafe();

                return false;
            }

            // With urgent work left, the slot keeps its lock handle and goes straight back to
            // queued/urgent. The caller must put it into the urgent queue itself, because nothing
            // here does.
            if (HasUrgentWorkUnsafe())
            {
                _queued = true;
                _inUrgentQueue = true;

                return true;
            }

            // Release runs after leaving the lock, so the lock-service call never happens while
            // holding _sync and cannot block other threads reading this slot.
            handle = _lockHandle;
            _lockHandle = null;
        }

        handle?.Release();

        return false;
    }

    /// <summary>Постановка не состоялась — снимает отметки очереди и освобождает блокировку.</summary>
    public void CancelEnqueue()
    {
        LockHandle? handle;

        lock (_sync)
        {
            _queued = false;
            _inUrgentQueue = false;
            // The handle is taken under the lock and cleared before Release, so it cannot be
            // released twice by competing calls.
            handle = _lockHandle;
            _lockHandle = null;
        }

        handle?.Release();
    }

    /// <summary>
    /// Помечает, что блокировка слота потеряна.
    /// Слот отбросит всю подготовленную работу при следующей проверке.
    /// </summary>
    /// <returns>false — блокировки нет.</returns>
    public bool MarkLockLost()
    {
        lock (_sync)
        {
            // Without a held handle there is nothing to lose. The flag stays unset, so later
            // checks drop no work.
            if (_lockHandle == null)
                return false;

            _lockLost = true;

            return true;
        }
    }

    /// <summary>Потеряна ли блокировка слота.</summary>
    public bool IsLockLost
    {
        get
        {
            lock (_sync)
                return _lockLost;
        }
    }

    /// <summary>Текущее состояние слота — для диагностики.</summary>
    public string Describe()
    {
        lock (_sync)
        {
            return $"send={_sendItemIds.Count}, fetch={_needFetchInbox}, sync={_needSyncFolders}, " +
                   $"syncInProgress={CurrentSyncTask != null}, heavy={_heavyTasks.Count}, " +
                   $"heavyInProgress={CurrentHeavyTask != null}, queued={_queued}, urgent={_inUrgentQueue}, processing={_processing}, " +
                   $"locked={_lockHandle != null}, lockLost={_lockLost}, sendingPausedUntil={(_sendingPausedUntil == DateTime.MinValue ? "-" : _sendingPausedUntil.ToString("O", CultureInfo.InvariantCulture))}, " +
                   $"heavyPausedUntil={(_heavyPausedUntil == DateTime.MinValue ? "-" : _heavyPausedUntil.ToString("O", CultureInfo.InvariantCulture))}";
        }
    }

    private readonly object _sync = new();
    private bool _queued;
    private bool _processing;
    /// <summary>true — слот уже в очереди "срочно".</summary>
    private bool _inUrgentQueue;
    private LockHandle? _lockHandle;
    private bool _lockLost;
    private DateTime _sendingPausedUntil;
    private DateTime _heavyPausedUntil;

    /// <summary>
    /// Полный сброс подготовленной работы после потери блокировки: очереди, флаги,
    /// текущие задачи и пауза фоновой работы.
    /// </summary>
    private void AbandonUnsafe()
    {
        // Clearing _lockLost and _lockHandle lets the slot be enqueued again with a fresh lock
        // later.
        _lockLost = false;
        _lockHandle = null;

        _sendItemIds.Clear();
        _knownSendItemIds.Clear();

        _needFetchInbox = false;
        _needSyncFolders = false;
        CurrentSyncTask = null;

        CurrentHeavyTask = null;
        _heavyTasks.Clear();
        _knownBackgroundTaskIds.Clear();

        // Only the background pause is reset. _sendingPausedUntil keeps its value.
        _heavyPausedUntil = DateTime.MinValue;
    }

    /// <summary>
    /// Callers must already hold _sync. This includes the running sync task but not heavy work.
    /// </summary>
    private bool HasUrgentWorkUnsafe() => _sendItemIds.Count > 0 || _needFetchInbox || _needSyncFolders || CurrentSyncTask != null;
}
