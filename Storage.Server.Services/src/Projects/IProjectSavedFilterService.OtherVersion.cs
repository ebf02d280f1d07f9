/*
 * Contract for saved project filters: listing with an optional projectId, reading, creating,
 * updating by id from a request, and deleting.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

public interface IProjectSavedFilterService
{
    List<ProjectSavedFilter> GetList(long? projectId, User user);
    ProjectSavedFilter Get(long id, User user);
    ProjectSavedFilter Create(SaveProjectSavedFilterRequest request, User user);
    ProjectSavedFilter Update(long id, SaveProjectSavedFilterRequest request, User user);
    void Delete(long id, User user);
}
