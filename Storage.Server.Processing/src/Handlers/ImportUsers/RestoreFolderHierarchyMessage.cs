/*
 * Message type whose only payload is the DeleteSourceFolder flag.
 */
namespace Storage.Server.Processing.Handlers.ImportUsers
{
    public sealed class RestoreFolderHierarchyMessage
    {
       public bool DeleteSourceFolder { get; set; } 
    }
}
