using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Json object for event store
    /// </summary>
    public sealed class DeleteEventActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Entity
        /// </summary>
        public Event Event { get; set; }
    }
}
