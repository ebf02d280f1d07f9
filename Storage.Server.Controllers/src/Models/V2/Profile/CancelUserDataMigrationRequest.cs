namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Stops one pair task; Rollback works as in the batch request but for one source profile.
    /// </summary>
    public sealed class CancelUserDataMigrationRequest
    {
        public long TaskId { get; set; }

        /// <summary>
        /// true — после отмены выполнить откат: вернуть все перенесённые за пару файлы в исходный
        /// профиль с восстановлением статуса и доступов, затем пометить задачу как откатанную.
        /// По умолчанию — только остановка без возврата.
        /// </summary>
        public bool Rollback { get; set; }
    }
}
