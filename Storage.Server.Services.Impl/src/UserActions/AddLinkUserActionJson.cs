using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Add Link UserAction Object
    /// </summary>
    public sealed class AddLinkUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Link
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Context Link
        /// </summary>
        public LinkItem ContextLink { get; set; }

        /// <summary>
        /// Link Data Model
        /// </summary>
        public LinkDataModel LinkDataModel { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }
    }
}
