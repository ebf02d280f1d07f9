/*
 * Represents one IMAP folder in a tree that callers build through Children and Parent. It keeps
 * the MailKit folder, a '/'-separated path and a resolved folder type, and LocalFolder can be set
 * to link the node to a stored EmailFolder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using MailKit;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Emails;

[DebuggerDisplay("{ImapFolder.Name}, {ImapFolder.FullName}")]
public sealed class FolderTreeNode
{
    public List<FolderTreeNode> Children { get; } = new();

    public FolderTreeNode(IMailFolder imapFolder, EmailFolderType folderType)
    {
        ImapFolder = imapFolder;
        
        // Namespace folders take the type passed in, and other folders get a type mapped from
        // their IMAP attributes and name.
        FolderType = imapFolder.IsNamespace ? folderType : EmailFolderExt.MapFolderType(imapFolder.Attributes, imapFolder.Name);
        // Normalizes the server's separator to '/'. For example, FullName "INBOX.Work" with
        // separator '.' becomes "INBOX/Work".
        Path = imapFolder.DirectorySeparator == '/' ? imapFolder.FullName : imapFolder.FullName.Replace(imapFolder.DirectorySeparator, '/');
    }
    
    public FolderTreeNode? Parent { get; set; }
    
    public IMailFolder ImapFolder { get; }

    public string Path { get; }
    
    public EmailFolder? LocalFolder { get; set; }

    public EmailFolderType FolderType { get; set; }
}
