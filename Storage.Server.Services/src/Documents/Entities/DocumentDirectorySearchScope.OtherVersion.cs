/*
 * Names the directory ranges a document search may cover, each with an explicit number.
 */
namespace Storage.Server.Services.Documents.Entities;

public enum DocumentDirectorySearchScope
{
    All = 0,
    CurrentAndChildren = 1,
    ChildrenOnly = 2,
    CurrentOnly = 3,
    Custom = 4
}
