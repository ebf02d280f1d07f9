using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Contacts
{
    /// <summary>
    /// Full-text index and search over documents.
    /// </summary>
    public interface ISearchDocumentService
    {
        /// <summary>
        /// Drops the index and creates it again, so all documents must then be indexed anew.
        /// </summary>
        void DropAndCreate();
        /// <summary>
        /// Searches one page of results for the user: offset is the number of hits to skip, count
        /// the page size.
        /// </summary>
        SearchDocumentBatch Search(List<SearchFieldCondition> conditions, long userId, int offset, int count);
        /// <summary>
        /// Adds the document's text to the index.
        /// </summary>
        void Indexing(DocumentInfo doc, string text);
    }

    /// <summary>
    /// Fields a search condition can target. All means every field.
    /// </summary>
    public enum SearchField
    {
        All, FileName, Content, OwnerId, DocumentId, FileId,

        /// <summary>Names of All used by files of another version (ILocalDocumentService, MediaController): no field filter.</summary>
        None = All,
        Default = All
    }
}
