using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Задача отправки писем одного почтового ящика (ящик идентифицируется полем <see cref="EmailTask.UserEmailId"/>).
/// Письма загружаются в <see cref="Load"/> и складываются в <see cref="_pending"/>: за один вызов <see cref="ExecuteWorkItem"/> отправляется одно письмо.
/// </summary>
public sealed class EmailSendTask : EmailTask
{
    private readonly EmailSendingDependencies _dependencies;
    private readonly List<long> _sendItemIds;
    private readonly EmailSession _session;
    private readonly Queue<EmailMessageSendData> _pending = new Queue<EmailMessageSendData>();
    private ISessionContext _dbContext;
    private bool _loaded;

    /// <summary>
    /// Создаёт задачу без зависимостей — только описание отправки. Такая задача при загрузке сразу завершается.
    /// </summary>
    /// <param name="slotType">Тип почтового аккаунта.</param>
    /// <param name="mailboxId">Идентификатор почтового ящика (для почты клиента передаётся 0).</param>
    /// <param name="sendItemIds">Идентификаторы писем по порядку диспетчеризации.</param>
    public EmailSendTask(EmailSlotType slotType, long mailboxId, List<long> sendItemIds)
        : this(slotType, mailboxId, sendItemIds, session: null, dependencies: null)
    {
    }

    /// <param name="slotType">Тип почтового аккаунта.</param>
    /// <param name="mailboxId">Идентификатор почтового ящика (для почты клиента передаётся 0).</param>
    /// <param name="sendItemIds">Идентификаторы писем по порядку диспетчеризации.</param>
    /// <param name="session">Сессия ящика.</param>
    /// <param name="dependencies">Зависимости отправки писем.</param>
    public EmailSendTask(EmailSlotType slotType, long mailboxId, List<long> sendItemIds, EmailSession session, EmailSendingDependencies dependencies)
        : base(EmailTaskType.SendEmail, slotType == EmailSlotType.CustomerEmail ? 0L : mailboxId)
    {
        SlotType = slotType;
        MailboxId = mailboxId;
        // A null list is treated as empty, so Load completes the task at once instead of throwing.
        _sendItemIds = sendItemIds ?? new List<long>();
        _session = session;
        _dependencies = dependencies;
    }

    public EmailSlotType SlotType { get; }

    public long MailboxId { get; }

    /// <summary>
    /// Идентификаторы запрошенных писем.
    /// </summary>
    public IReadOnlyList<long> SendItemIds => _sendItemIds;

    /// <summary>
    /// Идентификаторы писем, ожидающих отправки.
    /// </summary>
    public IReadOnlyCollection<long> PendingSendItemIds => _pending.Select(x => x.Item.Id).ToList();

    /// <summary>
    /// Задача отложена: подготовка сессии вернула <see cref="EmailSendReadiness.Postponed"/>, очередь писем очищена.
    /// </summary>
    public bool Postponed { get; private set; }

    /// <summary>
    /// Загружает письма ящика и готовит сессию к отправке. Повторные вызовы ничего не делают.
    /// </summary>
    public override async Task Load()
    {
        // Load may be called more than once; the flag is set before any work so a second call
        // never reloads or re-enqueues items.
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        // A task built without dependencies or session, or with no items, is only a description:
        // it completes without touching the database.
        if (_dependencies == null || _session == null || _sendItemIds.Count == 0)
        {
            // The null-conditional matters here: with no dependencies there is no logger, so
            // nothing is logged.
            _dependencies?.Logger.LogWarning(
                "Email send task: mailbox {Type}/{MailboxId} skipped (dependencies={HasDependencies}, session={HasSession}, items={Count})",
                SlotType, MailboxId, _dependencies != null, _session != null, _sendItemIds.Count);
            IsComplete = true;
            return;
        }

        try
        {
            _dbContext = _dependencies.SessionProvider.Get(null);
            foreach (var data in _dependencies.Loader.Load(_sendItemIds, _dbContext))
            {
                // The reminder deadline is checked before queueing, so expired reminders are saved
                // as failed at once and never open a session.
                CheckReminderDeadline(data);
                if (data.Item.Status == EmailMessageSendState.Failed)
                {
                    SaveResult(data);
                }
                else
                {
                    _pending.Enqueue(data);
                }
            }

            if (_dependencies.Logger.IsEnabled(LogLevel.Information))
            {
                _dependencies.Logger.LogInformation(
                    "Email send task: mailbox {Type}/{MailboxId}: requested [{RequestedIds}], to send [{PendingIds}]",
                    SlotType, MailboxId, string.Join(",", _sendItemIds), string.Join(",", _pending.Select(x => x.Item.Id)));
            }

            // The session is prepared only when something is left to send, so a batch of expired
            // reminders never connects.
            if (_pending.Count > 0)
            {
                await OpenSessionAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _dependencies.Logger.LogError(ex, "Email send task: mailbox {Type}/{MailboxId} can not be loaded: {Message}", SlotType, MailboxId, ex.Message);
            // On a load failure every queued item is dropped without a saved status; the task then
            // completes as empty.
            _pending.Clear();
        }

        IsComplete = _pending.Count == 0;
    }

    /// <summary>
    /// Отправляет следующее письмо из очереди. Если в очереди больше нет писем, задача помечается как завершённая.
    /// </summary>
    public override async Task ExecuteWorkItem(DateTime deadline)
    {
        // A postponed or failed load leaves the queue empty, so the task finishes here on the next
        // step.
        if (_pending.Count == 0 || _session == null)
        {
            IsComplete = true;
            return;
        }

        // The item is dequeued before sending, so a send that throws is not retried by this task.
        var data = _pending.Dequeue();
        try
        {
            // Checked again because the item may have waited in the queue past its 30-minute
            // window since Load.
            CheckReminderDeadline(data);
            if (data.Item.Status != EmailMessageSendState.Failed)
            {
                await _dependencies.Visitor.SendAsync(_session, data, CancellationToken.None).ConfigureAwait(false);
            }

            // Saved after the send attempt whether or not it was skipped, so failed reminders also
            // get their status written.
            SaveResult(data);
            // Connection status is written after every item, so the mailbox state follows the last
            // send attempt.
            _dependencies.ResultWriter.SaveConnectionStatus(_session.UserEmailHolder, _dbContext);
        }
        catch (Exception ex)
        {
            _dependencies.Logger.LogError(ex, "Email send task: item {ItemId} failed: {Message}", data.Item.Id, ex.Message);
        }

        IsComplete = _pending.Count == 0;
    }

    /// <summary>
    /// Освобождает контекст БД задачи.
    /// </summary>
    public override Task Complete()
    {
        ReleaseResources();
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Приостановка задачи отправки писем. Освобождает контекст БД задачи.
    /// </summary>
    public override Task Suspend()
    {
        ReleaseResources();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Подготавливает сессию ящика к отправке.
    /// </summary>
    private async Task OpenSessionAsync()
    {
        // The last argument asks for IMAP preparation only if at least one queued item needs to be
        // saved over IMAP.
        var readiness = await _dependencies.Visitor.PrepareAsync(_session, CancellationToken.None, _pending.Any(x => x.Item.NeedImapSave)).ConfigureAwait(false);
        if (_dependencies.Logger.IsEnabled(LogLevel.Information))
        {
            _dependencies.Logger.LogInformation(
                "Email send task: mailbox {Type}/{MailboxId} readiness={Readiness}",
                SlotType, MailboxId, readiness);
        }

        // Any other readiness value leaves the queue as is and sending proceeds.
        switch (readiness)
        {
            case EmailSendReadiness.NotConfigured:
                FailPending($"Email integration for mailbox {SlotType}/{MailboxId} not found");
                break;
            case EmailSendReadiness.Postponed:
                Postponed = true;
                // Postponed items are dropped without a saved status.
                _pending.Clear();
                break;
        }
    }

    /// <summary>
    /// Проваливает все письма из <see cref="_pending"/> с указанной ошибкой и сохраняет их статус.
    /// </summary>
    private void FailPending(string error)
    {
        _dependencies.Logger.LogWarning("{Error}", error);
        while (_pending.Count > 0)
        {
            var data = _pending.Dequeue();
            // Every item gets the same error and the current time.
            data.SetStatus(_dependencies.Clock.UtcNow.UtcDateTime, EmailMessageSendState.Failed, error);
            SaveResult(data);
        }
    }

    /// <summary>
    /// Помечает напоминание о событии как <see cref="EmailMessageSendState.Failed"/>, если с его создания прошло 30 минут
    /// и его отправка не отложена.
    /// </summary>
    private void CheckReminderDeadline(EmailMessageSendData data)
    {
        // Only event reminders expire; a reminder whose SMTP sending is postponed never expires
        // here.
        if (data.Item.Type != EmailMessageSendType.EventReminder || data.Item.SmtpStatus == EmailMessageSmtpStatus.Postponed)
        {
            return;
        }
        // Inclusive bound: a reminder stamped 10:00 is failed from 10:30 on.
        if(data.Item.Timestamp.AddMinutes(30) <= _dependencies.Clock.UtcNow.UtcDateTime)
        {
            data.SetStatus(_dependencies.Clock.UtcNow.UtcDateTime, EmailMessageSendState.Failed, "Event reminder sending period expired");
        }
    }

    /// <summary>
    /// Сохраняет статус отправки. Ошибка записи логируется и не роняет задачу.
    /// </summary>
    private void SaveResult(EmailMessageSendData data)
    {
        try
        {
            _dependencies.ResultWriter.SaveResult(data, _dbContext);
        }
        catch (Exception ex)
        {
            _dependencies.Logger.LogError(ex, "Email send task: result of item {ItemId} is not saved: {Message}", data.Item.Id, ex.Message);
        }
    }

    /// <summary>
    /// Освобождает контекст БД, используемый задачей.
    /// </summary>
    private void ReleaseResources()
    {
        // Complete and Suspend both land here; the null assignment makes a second call harmless.
        _dbContext?.Dispose();
        _dbContext = null;
    }
}
