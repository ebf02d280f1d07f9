/*
 * Mailbox folder record that can hold its subfolders as a tree through Children, next to the IMAP
 * sync values UidValidity and UidNext. ToString gives a short Id, Name and ParentId summary for
 * logs.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailFolder
{
    public EmailFolder()
    {
        // Children starts as an empty list with room for 5, so a new folder can take subfolders
        // without a null check.
        Children = new List<EmailFolder>( 5 );
    }

    public long Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public long? ParentId { get; set; }
    public EmailFolderType Type { get; set; }
    public int Order { get; set; }
    public DateTime? Timestamp { get; set; }
    public long OwnerId { get; set; }
    public long UserEmailId { get; set; }
    public EmailFolderStatus Status { get; set; }
    public List<EmailFolder> Children { get; set; }

    public long UidValidity { get; set; }
    public long UidNext { get; set; }
    public string Path { get; set; }
    public string LocalPath { get; set; }
    public int Version { get; set; }

    public override string ToString()
    {
        return $"Id:{Id};Name:{Name};ParentId:{ParentId}";
    }
}
