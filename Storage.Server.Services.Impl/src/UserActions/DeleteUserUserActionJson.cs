using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Delete user action
    /// </summary>
    public sealed class DeleteUserUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Task id
        /// </summary>
        public long TaskId { get; set; }

        /// <summary>
        /// User to be replaced
        /// </summary>
        public User FromUser { get; set; }

        /// <summary>
        /// User new owner
        /// </summary>
        public User ToUser { get; set; }
    }
}
