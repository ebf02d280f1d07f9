/*
 * Wraps one IMAP folder as a node in a tree that mirrors the server's folder hierarchy. The node
 * pairs the folder with its matching local EmailFolder and a resolved folder type. Parent stays
 * null until whoever builds the tree links the node.
 */
using System.Diagnostics;
using MailKit;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Emails;

[DebuggerDisplay("{ImapFolder.Name}, {ImapFolder.FullName}")]
public sealed class FolderTreeNode
{
    public FolderTreeNode Parent { get; set; } = null!;

    public IMailFolder ImapFolder { get; }

    public List<FolderTreeNode> Children { get; } = new List<FolderTreeNode>();

    public string Path { get; }

    public EmailFolder? LocalFolder { get; set; }

    public EmailFolderType FolderType { get; set; }

    public FolderTreeNode(IMailFolder imapFolder, EmailFolderType folderType)
    {
        ImapFolder = imapFolder;

        // Namespace entries take the caller's type; real folders derive it from their IMAP
        // attributes and name.
        FolderType = imapFolder.IsNamespace
                ? folderType
                : EmailFolderExt.MapFolderType(imapFolder.Attributes, imapFolder.Name);

        // Separators are normalised to '/': with '.' as separator, "INBOX.Sent" becomes
        // "INBOX/Sent".
        Path = imapFolder.DirectorySeparator == '/'
                ? imapFolder.FullName
                : imapFolder.FullName.Replace(imapFolder.DirectorySeparator, '/');
    }
}
