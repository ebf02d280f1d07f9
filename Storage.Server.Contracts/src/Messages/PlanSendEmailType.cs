namespace Storage.Server.Contracts.Messages
{
    /// <summary> Статус обработки запроса на создание отправки письма </summary> 
    public enum PlanSendEmailType
    {
        /// <summary> Отправка письма с возможностью отмены</summary>
        Cancellable = 0,

        /// <summary> Запланированная отправка</summary>
        Sheduled    = 1,

        /// <summary> Names of another version (004 EmailMessageOutboxService): the same as Cancellable </summary>
        SendOnly = Cancellable,

        /// <summary> The same as Sheduled </summary>
        ScheduledSend = Sheduled,

        /// <summary> The same as Sheduled </summary>
        ScheduleSend = Sheduled
    }
}
