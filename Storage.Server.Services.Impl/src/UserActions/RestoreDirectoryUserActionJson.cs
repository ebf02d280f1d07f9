using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Restore directory action
    /// </summary>
    public sealed class RestoreDirectoryUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Directory to move
        /// </summary>
        public DocumentDirectory ToDirectory { get; set; }

        /// <summary>
        /// Directory being restored, kept next to ToDirectory so the record shows both the source
        /// and the target.
        /// </summary>
        public DocumentDirectory Directory { get; set; }

        /// <summary>
        /// Task id
        /// </summary>
        public long TaskId { get; set; }
    }
}
