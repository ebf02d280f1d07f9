/*
 * Keeps three in-memory caches for project data: base64 strings under keys the caller chooses, and
 * each user's project list and access rights response under a key built from the user id. The two
 * per-user caches use the same key form, so Clear resets both of a user's entries together. The
 * getters only read what is stored and load nothing, and callers fill the caches through the
 * setters.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectCacheService()
    : IProjectCacheService
{
    private readonly ICache<string, string> _cacheFileBase64 = new Cache<string, string>(3600);
    private readonly ICache<string, List<Project>> _cacheProjects = new Cache<List<Project>>();
    private readonly ICache<string, AccessRightResponse> _cacheProjectRights = new Cache<AccessRightResponse>();

    private static string GetCacheKey(User user)
    {
        return GetCacheKey(user.Id);
    }

    /// <summary>
    /// Example: user 42 maps to "ava_42" in both per-user caches.
    /// </summary>
    private static string GetCacheKey(long userId)
    {
        return $"ava_{userId}";
    }

    public void Clear(long userId)
    {
        string cacheKey = GetCacheKey(userId);
        // Clearing stores null rather than removing the entry, so the getters return null for the
        // user until a setter runs again.
        _cacheProjectRights.SetValue(cacheKey, null);
        _cacheProjects.SetValue(cacheKey, null);

    }
    public void Clear(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        Clear(user.Id);
    }


    /// <summary>
    /// Base64 entries are not tied to any user. The key is used exactly as given.
    /// </summary>
    public void SetBase64(string key, string value)
    {
        _cacheFileBase64[key] = value;
    }

    public string GetBase64(string key)
    {
        return _cacheFileBase64[key];
    }

    public List<Project>? GetProjects(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        string cacheKey = GetCacheKey(user);
        return _cacheProjects[cacheKey];
    }

    public void SetProjects(User user, List<Project>? projects)
    {
        ArgumentNullException.ThrowIfNull(user);
        string cacheKey = GetCacheKey(user);
        // A null list may be stored, and it reads back the same as a cleared entry.
        _cacheProjects.SetValue(cacheKey, projects, 5);
    }

    public AccessRightResponse? GetProjectRights(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        string cacheKey = GetCacheKey(user);
        return _cacheProjectRights[cacheKey];
    }

    public void SetProjectRights(User user, AccessRightResponse response)
    {
        ArgumentNullException.ThrowIfNull(user);
        string cacheKey = GetCacheKey(user);
        // The rights response goes in under the same key as the project list, but in its own cache
        // and with a different third argument.
        _cacheProjectRights.SetValue(cacheKey, response, 15);
    }
}
