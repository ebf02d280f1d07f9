namespace Storage.Server.Contracts.Events
{
    /// <summary> Статус рассылки уведомлений </summary>
    public enum EventNotifySendStatus
    {
        /// <summary> Полная готовность </summary>
        None = 0,

        /// <summary> Отправлен хотя бы один запрос на уведомление </summary>
        Waiting = 1,

        /// <summary> Все запрошенные уведомления отправлены успешно </summary>
        Success = 2,

        /// <summary> Одно или несколько уведомлений завершились ошибкой </summary>
        Fail = 3,

        /// <summary> Some participants were notified, not all; the next free value (004 Tasks/EmailSendResultWriter) </summary>
        Partial = 4,

        /// <summary> Name of another version (004 Tasks/EmailSendResultWriter): the same as Fail </summary>
        Failed = Fail
    }

    /// <summary>
    /// Api is 0, so an unset source reads as API.
    /// </summary>
    public enum EventSourceType
    {
        /// <summary>API </summary>
        Api = 0,

        /// <summary>Email</summary>
        Email = 1,

        /// <summary>CALDAV</summary>
        CalDav = 2,

        /// <summary>Exchange </summary>
        Exchange = 3,

        /// <summary>InternalParticipant </summary>
        InternalParticipant = 4,

        /// <summary>Sources of another version used by EventService (004 Events): no source (None), the web interface (UI)
        /// and a public event link (Weblink); new values.</summary>
        None = -1,
        UI = 5,
        Weblink = 6
    }

    /// <summary> Статус приглашения в ивент </summary>
    public enum EventInviteStatus
    {
        /// <summary> Приглашения нет </summary>
        None = 0,

        /// <summary> Создано новое приглашение </summary>
        New = 1,

        /// <summary> Приглашение устарело (удалено, перенесено, обновлено) </summary>
        Canceled = 2,

        /// <summary> Подтверждено участие </summary>
        Accepted = 3,

        /// <summary> Отклонено участие </summary>
        Declined = 4,

        /// <summary> Подтверждающий участие </summary>
        Tentative = 5,

        /// <summary> Приглашение устарело из-за обновления </summary>
        Outdated = 6,

        /// <summary> Приглашение находится в процессе обновления </summary>
        Updating = 7,

        /// <summary> Приглашение-предложение изменить информацию. Срабатывает только в одном случае - когда польхователь,
        /// НЕ являющийся организатором меетинга выбрал статус участия Переносит</summary>
        Counter = 8,

        /// <summary> Предложенные изменения были одобрены всеми участниками встречи. </summary>
        CounterAccepted = 9
    }

    /// <summary>
    /// Deleted is negative. None (0) covers events that are held, created or still being created.
    /// </summary>
    public enum EventStatus
    {
        Deleted = -1,

        /// <summary> Событие проведено, создано или в процессе создания </summary>
        None = 0,

        /// <summary> Событие проведено</summary>
        Occurred = 1,

        /// <summary> Событие отменено </summary>
        Canceled = 2,

        /// <summary> Событие перенесено </summary>
        Moved = 3,

        /// <summary> Событие отредактировано </summary>
        Edited = 4,

        /// <summary>Statuses of another version that EventService (004 Events) reads and writes: a participant's
        /// reply or a stored change of that version (Rejected/Declined, Confirmed, Tentative, CounterProposal, Upsert); new values.</summary>
        Rejected = 5,
        Confirmed = 6,
        Tentative = 7,
        Declined = 8,
        CounterProposal = 9,
        Upsert = 10
    }

    /// <summary>
    /// Тип повтора события
    /// </summary>
    public enum EventRecurringType
    {
        /// <summary>
        /// Разовое событие
        /// </summary>
        OneTime = 0,

        /// <summary>
        /// Повтор каждый день. Указывается период повторения (каждые х дней) и исключения.
        /// </summary>
        EachDay = 1,

        /// <summary>
        /// Повтор по дню недели, полурегулярно. Проводится в определённые дни недели каждую неделю Указывается период
        /// повторения (каждые х недель), дни недели и исключения
        /// </summary>
        EachWeek = 2,

        /// <summary>
        /// Повтор по дню месяца. Указывается период повторения (каждые х месяца), какой это день или неделя в месяце (по
        /// порядку или с конца) и день недели.
        /// </summary>
        EachMonth = 3,

        /// <summary>
        /// Повтор в году, в определённые дни
        /// </summary>
        EachYear = 4,

        /// <summary>Not recurring; the same as OneTime.</summary>
        None = OneTime
    }

    /// <summary> Единица времени для установки повтора </summary>
    public enum EventIntervalType
    {
        /// <summary>
        /// The value 1 is named Weak and there is no month unit. Day and Year are 0 and 2.
        /// </summary>
        Day = 0,
        Weak = 1,
        Year = 2
    }

    /// <summary>
    /// None is 0, meaning not yet processed.
    /// </summary>
    public enum VisitType
    {
        /// <summary> Не обрабатывалось </summary>
        None = 0,

        /// <summary> Выполнено не полностью </summary>
        Partial = 1,

        /// <summary> Выполнено полностью </summary>
        VisitAll = 2
    }

    /// <summary>
    /// Proposed is 0, the initial state of a counter proposal.
    /// </summary>
    public enum EventCounterStatus
    {
        Proposed = 0,
        Accepted = 1,
        Declined = 2
    }

    /// <summary>
    /// Negative is 0 and is therefore the default.
    /// </summary>
    public enum NotificationsPresence
    {
        Negative = 0,
        Positive = 1
    }
}
