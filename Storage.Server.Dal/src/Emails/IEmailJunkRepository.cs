/*
 * Declares per-mailbox junk filter data: corpus reads, token lookups, and training on one message
 * marked spam or not.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

public interface IEmailJunkRepository
{
    EmailJunkCorpus GetCorpus(long userEmailId);
    List<EmailJunkToken> GetTokens(long userEmailId, IReadOnlyCollection<string> tokens);
    bool Train(long userEmailId, long messageId, bool isSpam, IReadOnlyCollection<string> tokens);
}
