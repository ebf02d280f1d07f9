/*
 * Saves feed attachment links in bulk and fetches those that belong to given feed ids.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface ISubscriptionFeedAttachmentRepository
    {
        List<SubscriptionFeedAttachment> Save(IEnumerable<SubscriptionFeedAttachment> items);

        List<SubscriptionFeedAttachment> GetByFeedIds(IEnumerable<long> id);
    }
}
