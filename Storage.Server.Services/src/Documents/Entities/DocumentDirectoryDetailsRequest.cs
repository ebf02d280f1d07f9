/*
 * Request body that names, by id, the directories whose document details are wanted.
 */
namespace Storage.Server.Services.Documents.Entities
{
    public sealed class DocumentDirectoryDetailsRequest
    {
        public long[] DirectoryIds { get; set; }
    }
}
