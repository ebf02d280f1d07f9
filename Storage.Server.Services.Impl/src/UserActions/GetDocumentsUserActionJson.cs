using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Get document action
    /// </summary>
    public sealed class GetDocumentsUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Directory info
        /// </summary>
        public DocumentDirectoryDataModel Directory { get; set; }
    }
}
