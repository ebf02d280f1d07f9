/*
 * Action payload for an added document, possibly nesting another such payload as Request.
 */
namespace Storage.Server.Services.UserActions.Entities;

public sealed class AddDocumentUserActionJson : UserActionJsonBase
{
    public long? DirectoryId { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public string DirectoryName { get; set; }
    public long Id { get; set; }
    public AddDocumentUserActionJson Request { get; set; }

    /// <summary>
    /// Uses Request's Name only when Name is null, and returns null if Request is null too.
    /// </summary>
    public string GetDocName()
    {
        return Name ?? Request?.Name;
    }
}
