/*
 * Declares client application records read by int id or list request; create, update and delete
 * return bool.
 */
using System.Collections.Generic;
using DevGroup.CardDav;

namespace Storage.Server.Dal.ClientApplications;

public interface IClientApplicationsRepository
{
    ClientApplication Get(int id);
    IEnumerable<ClientApplication> List(ClientApplicationListRequest request);
    bool Create(ClientApplication clientApplication);
    bool Update(ClientApplication clientApplication);
    bool Delete(int id);
}
