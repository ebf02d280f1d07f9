/*
 * Marks whether a document mapping request is the default kind or a search.
 */
namespace Storage.Server.Services.Documents.Entities;

public enum MapDocumentRequestType
{
    Default = 0,
    Search = 1
}
