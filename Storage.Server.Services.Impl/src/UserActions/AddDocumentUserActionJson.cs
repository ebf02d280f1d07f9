using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Common payload for every user action record, holding the operation context plus optional old
    /// and new values as plain strings; derived classes add the action-specific fields.
    /// </summary>
    /// <remarks>Context, OldValue and NewValue come from the 010 base, so these payloads and the 010 ones share one base.</remarks>
    public class UserActionJsonBase : Storage.Server.Services.UserActions.Entities.UserActionJsonBase
    {
    }

    /// <summary>
    /// Add Document
    /// </summary>
    public sealed class AddDocumentUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Directory id
        /// </summary>
        public long? DirectoryId { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Mime type
        /// </summary>
        public string MimeType { get; set; }

        /// <summary>
        /// Directory name
        /// </summary>
        public string DirectoryName { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Request
        /// </summary>
        public AddDocumentUserActionJson Request { get; set; }

        /// <summary>
        /// Return document name from request or root
        /// </summary>
        /// <returns></returns>
        public string GetDocName()
        {
            // The record's own Name wins; only when it is null is the nested request's name used,
            // and the result is null if both are missing or Request is null.
            return Name ?? Request?.Name;
        }
    }
}
