/*
 * Attachment store: saves a list in bulk and looks attachments up either by numeric ids or by
 * string ids; Save returns a list of attachments.
 */
using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Contracts.Chat.Repositories
{
    using System.Collections.Generic;

    public interface IAttachmentRepository
    {
        List<Attachment> Save(List<Attachment> items);

        List<Attachment> Get(IEnumerable<long> ids);

        List<Attachment> Get(IEnumerable<string> ids);
    }
}
