/*
 * Checks whether a message can be revoked for given recipient emails, revokes it, and reads revoke
 * results for several message ids at once.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageRevokeService
{
    List<string> CanRevokeEmailMessage(long id, List<string> recipientEmails, User user);
    RevokeEmailMessageInfo RevokeEmailMessage(long id, List<string> recipientEmails, User user);
    List<RevokeEmailMessageInfo> GetRevokeEmailMessageResults(List<long> ids, User user);
}
