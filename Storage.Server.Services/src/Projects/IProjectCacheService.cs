/*
 * Cache contract, keyed per user, for project lists and project access rights. Entries can be
 * cleared by User or by user id, and Base64 string values can be set and read by key.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Services.Projects;

public interface IProjectCacheService
{
    void Clear(long userId);
    void Clear(User user);
    void SetBase64(string key, string value);
    string GetBase64(string key);

    List<Project> GetProjects(User user);
    void SetProjects(User user, List<Project> projects);

    AccessRightResponse GetProjectRights(User user);
    void SetProjectRights(User user, AccessRightResponse response);
}
