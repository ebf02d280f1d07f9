/*
 * Holds two folder lists, List and Tree, which are set once through the constructor and are
 * read-only after that.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailFolders(List<EmailFolder> list, List<EmailFolder> tree)
{
    public List<EmailFolder> List { get; } = list;
    public List<EmailFolder> Tree { get; } = tree;
}
