/*
 * Declares IMAP server calls built on MailKit's ImapClient: creating clients, listing folders,
 * refreshing a mailbox and deleting folders.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails
{
    using MailKit.Net.Imap;
    using MailKit;

    /// <summary>
    /// Интерфейс для запросов к серверу imap
    /// </summary>
    public interface IImapServiceProvider
    {
        /// <summary>
        /// A folder can be deleted either by object or by id.
        /// </summary>
        void Delete(EmailFolder folder);
        void Delete(long folderId);
        /// <summary>
        /// The refresh uses a client that the caller passes in, rather than one the method opens.
        /// </summary>
        void RefreshMailBoxInternal(User contextUser, UserEmail email, ImapClient imapClient);
        IList<IMailFolder> GetAllFolders(ImapClient imapClient);
        /// <summary>
        /// A client is created from a stored UserEmail or, below, from an OpenImapRequest.
        /// </summary>
        ImapClient GetClient(UserEmail userEmail);
        ImapClient GetNewImapClient(OpenImapRequest request);
    }
}
