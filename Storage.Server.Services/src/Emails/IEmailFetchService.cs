/*
 * Refreshes messages per folder from a request or per mailbox over a supplied IMAP client, and
 * expires revoke requests.
 */
using MailKit.Net.Imap;
using Storage.Server.Contracts.Emails;
using System;
using System.Threading.Tasks;

namespace Storage.Server.Services.Emails;

public interface IEmailFetchService
{
    void RefreshMessagesInFolder(GetEmailMessageRequest request);
    void RefreshRevokeMessagesInFolder(GetEmailMessageRequest request);
    /// <summary>
    /// The session it returns is disposable.
    /// </summary>
    IEmailMailboxFetchSession OpenMailboxSession(long userEmailId, ImapClient client);
    void ExpireRevokeRequests();
    Task Refresh(long userEmailId, ImapClient client, EmailRefreshOptions options);
}
