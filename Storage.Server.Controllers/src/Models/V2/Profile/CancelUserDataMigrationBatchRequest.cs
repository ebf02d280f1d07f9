namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Stops a whole batch; with Rollback false the files already moved stay where they are.
    /// </summary>
    public sealed class CancelUserDataMigrationBatchRequest
    {
        public long BatchTaskId { get; set; }

        /// <summary>
        /// true — после отмены выполнить откат: вернуть все перенесённые за пакет файлы в исходные
        /// профили с восстановлением статуса и доступов, затем пометить пакет как откатанный.
        /// По умолчанию — только остановка без возврата.
        /// </summary>
        public bool Rollback { get; set; }
    }
}
