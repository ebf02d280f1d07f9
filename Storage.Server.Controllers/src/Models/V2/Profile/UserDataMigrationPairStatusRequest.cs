namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Asks for the state of one pair by its primary task id.
    /// </summary>
    public sealed class UserDataMigrationPairStatusRequest
    {
        /// <summary>
        /// Идентификатор первичной задачи пары (<see cref="UserDataMigrationSourceStatus.TaskId"/>).
        /// </summary>
        public long TaskId { get; set; }
    }
}
