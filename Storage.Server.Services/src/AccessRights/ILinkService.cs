using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.AccessRights;

public interface ILinkService
{
    LinkItem Save(LinkItem link, User user);
    LinkItem GetLink(string uid, AccessType? accessType = null);
    void Delete(string uid, User user);

    LinkItem GetLink(long id, User user);

    /// <summary>
    /// checkRights defaults to true, so omitting it keeps the check on.
    /// </summary>
    LinkItem GetLink(string uid, User user, bool checkRights = true);

    LinkDataModel GetMapLink(LinkItem result);

    /// <summary>
    /// contextLink and context are optional and default to null.
    /// </summary>
    LinkDataModel CreateLink(LinkItem link,
        User user, LinkItem contextLink = null,
        ApiContext context = null);

    /// <summary>
    /// Takes the user id as a string, unlike the members that take a User.
    /// </summary>
    EncryptAccessInfo GetEncryptAccessInfo(string userId);

    /// <summary>
    /// When file need some update, we should pass global link to this method, it returns result for full edit result
    /// </summary>
    EditDocumentResponse GetEditResponse(GetPayloadRequest request);

    void UpdateLastAccessDate(long id);
}
