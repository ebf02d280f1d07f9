using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// One source and target for a migration; Mode picks how files are moved.
    /// </summary>
    public sealed class UserDataMigrationPairRequest
    {
        public long FromUserId { get; set; }

        public long ToUserId { get; set; }

        /// <summary>
        /// Способ переноса. Modern — в общую папку целевого пользователя
        /// с обновлением пользовательских ссылок; Classic — копия
        /// исходного файлового графа (старое поведение ручного создания).
        /// </summary>
        public MigrationMode Mode { get; set; }
    }
}
