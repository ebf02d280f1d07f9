/*
 * Declares per-user email labels: listing, batch saves, deletion by id and user, and reordering.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailLabelRepository
    {
        void Delete(long id, long userId);
        List<EmailLabel> Save(List<EmailLabel> items);
        List<EmailLabel> Get(long userId);
        void SetLabelsOrder(long[] ids, int[] orders);
    }
}
