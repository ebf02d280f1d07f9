/*
 * Declares fetching a mailbox by id and two folder refreshes driven by a GetEmailMessageRequest.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

public interface IEmailFetchService
{
    void FetchMailBox(long emailBoxId);
    void RefreshMessagesInFolder(GetEmailMessageRequest request);
    void RefreshRevokeMessagesInFolder(GetEmailMessageRequest request);
}
