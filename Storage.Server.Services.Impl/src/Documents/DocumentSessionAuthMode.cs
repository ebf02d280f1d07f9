/*
 * Two modes for document session authentication: Header as 0 and Query as 1.
 */
namespace Storage.Server.Services.Impl.Documents;

internal enum DocumentSessionAuthMode
{
    Header = 0,
    Query = 1,
}
