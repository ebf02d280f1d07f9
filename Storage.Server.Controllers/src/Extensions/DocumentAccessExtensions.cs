using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// Checks on documents read with a rights check (DocumentRequest.NeedCheckRights).
    /// </summary>
    public static class DocumentAccessExtensions
    {
        /// <summary>
        /// A document that the rights check left out comes back as null: the caller then has no
        /// access to it, and the request is refused with NotAcceptable.
        /// </summary>
        public static DocumentDataModel ThrowAccessRights(this DocumentDataModel document)
        {
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "You do not have access to document");
            }

            return document;
        }
    }
}
