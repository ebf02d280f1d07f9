namespace Storage.Server.Contracts.Messages
{
    /// <summary> Статус обработки запроса на создание отправки письма </summary> 
    public enum PlanSendEmailType
    {
        /// <summary> Отправка письма с возможностью отмены</summary>
        Cancellable = 0,

        /// <summary> Запланированная отправка</summary>
        Sheduled    = 1
    }
}
