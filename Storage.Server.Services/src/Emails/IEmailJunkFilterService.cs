/*
 * Trains a mailbox's filter on one message marked spam or not, and classifies many messages,
 * returning a double per long key.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Emails;

public interface IEmailJunkFilterService
{
    bool Train(long userEmailId, EmailMessage message, bool isSpam);

    IReadOnlyDictionary<long, double> Classify(
            long userEmailId,
            IReadOnlyCollection<EmailMessage> messages);
}
