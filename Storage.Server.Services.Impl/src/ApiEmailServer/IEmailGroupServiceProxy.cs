/*
 * Operations on e-mail server groups: save, delete and restore, plus lookups by numeric id, by
 * external id or by request filter. Members are added or removed by their e-mail addresses against
 * the group's own address. Every call takes a WebHostInfo for the current user.
 */
using Storage.Server.Dal.Groups;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public interface IEmailGroupServiceProxy
{
    #region Group

    EmailServerGroup Save(EmailServerGroup emailServerGroup, WebHostInfo currentUser);
    void Delete(long id, WebHostInfo currentUser);
    void Restore(long id, WebHostInfo currentUser);
    EmailServerGroup GetById(long id, WebHostInfo currentUser);
    EmailServerGroup GetByExternalId(string externalId, WebHostInfo currentUser);
    IEnumerable<EmailServerGroup> GetAll(GroupRequest request, WebHostInfo currentUser);

    #endregion

    #region GroupMembers

    void Add(ICollection<string> emails, string groupEmail, WebHostInfo currentUser);
    void Remove(ICollection<string> emails, string groupEmail, WebHostInfo currentUser);

    #endregion
}
