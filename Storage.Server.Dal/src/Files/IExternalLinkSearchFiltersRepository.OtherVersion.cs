/*
 * Lists, saves and deletes one user's search filter records. Save returns a long id, and Delete
 * takes the userId as well as the id.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IExternalLinkSearchFiltersRepository
{
    List<ExternalLinkSearchFilterRecord> GetList(long userId);
    long Save(ExternalLinkSearchFilterRecord record);
    void Delete(long id, long userId);
}
