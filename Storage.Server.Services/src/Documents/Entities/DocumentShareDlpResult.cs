namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Результат контроля утечек при обработке документов в разделе "Доступен мне".
    /// </summary>
    public sealed class DocumentShareDlpResult
    {
        /// <summary>
        /// Проверка документа отложена и будет выполнена асинхронно.
        /// </summary>
        public bool Deferred { get; set; }

        /// <summary>
        /// Документ не проверялся для текущего пользователя и его группы.
        /// </summary>
        public bool NeedScan { get; set; }

        /// <summary>
        /// Для пользователя найден применимый профиль.
        /// </summary>
        public bool HasApplicableProfile { get; set; }

        /// <summary>
        /// Причина отказа или отложенной проверки.
        /// </summary>
        public string Reason { get; set; }
    }
}
