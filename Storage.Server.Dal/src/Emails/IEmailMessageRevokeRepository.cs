/*
 * Declares storage for message revocation, keyed by a message id string and a mailbox address.
 * Requests are saved, checked, listed, expired by age and deleted. Results are saved and read back
 * for one message or many.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

public interface IEmailMessageRevokeRepository
{
    bool IsRevokeRequest(string messageId, string email);

    /// <summary>
    /// Takes a message id and a list of folder ids, and returns pairs of folder id and stored
    /// message id.
    /// </summary>
    List<(long folderId, long emailMessageId)> GetMessagesForRevoke(string messageId, List<long> folderIds);

    List<RevokeEmailMessageResultInfo> GetRevokeResults(string messageId);

    List<RevokeEmailMessageResultInfo> GetRevokeResults(List<string> messageIds);

    List<RevokeEmailMessageResultInfo> GetFinalizedResults(string messageId, string email);

    void SaveRevokeResults(List<RevokeEmailMessageResultInfo> results);

    void SaveRevokeRequest(string messageId, string email);

    void DeleteRevokeRequest(string messageId, string email);

    void DeleteExternalRevokeResult(string messageId, string email);

    List<RevokeEmailMessageRequestInfo> GetRevokeRequests(string email);
    
    /// <summary>
    /// Returns revoke-requests that are older than the given UTC threshold.
    /// </summary>
    List<RevokeEmailMessageRequestInfo> GetExpiredRevokeRequests(DateTime olderThanUtc);
}
