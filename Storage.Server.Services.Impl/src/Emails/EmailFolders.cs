/*
 * Holds a mailbox's folders twice: as a flat list and as a tree, both exactly as passed in.
 */
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailFolders(List<EmailFolder> list, List<EmailFolder> tree)
{
    public List<EmailFolder> List { get; } = list;

    public List<EmailFolder> Tree { get; } = tree;
}
