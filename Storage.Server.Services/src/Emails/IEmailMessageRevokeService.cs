/*
 * Declares checking and performing revocation of one message for a list of recipient emails, and
 * reading revoke results for many message ids.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;
public interface IEmailMessageRevokeService
{
    List<string> CanRevokeEmailMessage(long id, List<string> recipientEmails, User user);
    RevokeEmailMessageInfo RevokeEmailMessage(long id, List<string> recipientEmails, User user);
    List<RevokeEmailMessageInfo> GetRevokeEmailMessageResults(List<long> ids, User user);
}
