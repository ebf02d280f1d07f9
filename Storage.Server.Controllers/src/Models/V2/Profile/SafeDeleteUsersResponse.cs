using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Check MigrationBatchTaskIds, not TaskIds, to follow transfers.
    /// </summary>
    public sealed class SafeDeleteUsersResponse
    {
        /// <summary>
        /// Устарело: сохранено для обратной совместимости, когда бэкенд в одном заказе мог
        /// запустить перенос данных. Теперь не заполняется — используйте
        /// <see cref="MigrationBatchTaskIds"/> для отслеживания переносов.
        /// </summary>
        public List<long> TaskIds { get; set; }

        /// <summary>
        /// Идентификаторы пакетов переноса по файлам: по одному на каждый элемент запроса, в
        /// одном порядке с Users, только для заказов с TransferUserId. null — когда перенос не
        /// запрошен. Пакет аналогичен одному запуску /safedelete/users/migrateuserdata, а
        /// /migratehistory его возвращает, поэтому историческая строка пакета можно показать/
        /// скачать даже после того, как исходный удалённый пользователь становится неразрешимым.
        /// </summary>
        public List<long?> MigrationBatchTaskIds { get; set; }
    }

    public sealed class SafeDeleteUsersStatusResponse
    {
        public List<UserDeleteStatus> Results { get; set; }
    }

    /// <summary>
    /// Pairs a delete task with its transfer batch, which is null when no transfer was asked for.
    /// </summary>
    public sealed class SafeDeleteUserTaskResult
    {
        public long TaskId { get; set; }

        /// <summary>
        /// Идентификатор пакета переноса по файлам, если для этого заказа запрашивался перенос,
        /// иначе null.
        /// </summary>
        public long? MigrationBatchTaskId { get; set; }
    }

    public sealed class UserBlockStatus
    {
        public SafeUserOperationStatus Status { get; set; }
        public long UserId { get; set; }
    }
}
