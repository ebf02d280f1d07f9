using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Delete directory action
    /// </summary>
    public sealed class DeleteDirectoryUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Directory
        /// </summary>
        public DocumentDirectory Directory { get; set; }
    }
}
