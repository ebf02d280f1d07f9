using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Move document action
    /// </summary>
    public sealed class MoveDocumentUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Document info
        /// </summary>
        public DocumentInfo Document { get; set; }

        /// <summary>
        /// Original document name
        /// </summary>
        public string OriginDocumentName { get; set; }

        /// <summary>
        /// Old directory
        /// </summary>
        public DocumentDirectory OldDirectory { get; set; }

        /// <summary>
        /// New directory
        /// </summary>
        public DocumentDirectory NewDirectory { get; set; }
    }
}
