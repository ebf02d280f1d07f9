/*
 * Converts an auth client's redirect URI list and role id list between their stored JSON text and
 * in-memory collections, using Newtonsoft.Json in both directions.
 */
using Newtonsoft.Json;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Auth;

public static class AuthClientExt
{
    public static ICollection<string> ValidRedirectUris(this AuthClient item)
    {
        if (string.IsNullOrEmpty(item?.ValidRedirectUrisJson))
        {
            return new List<string>(0);
        }
        
        return JsonConvert.DeserializeObject<List<string>>(item.ValidRedirectUrisJson);
    }

    public static ICollection<long> AllowedRoleIds(this AuthClient item)
    {
        if (string.IsNullOrEmpty(item?.AllowedRoleIdsJson))
        {
            return new List<long>(0);
        }
        
        // A JSON literal null deserializes to null, and this fallback turns that into an empty
        // list.
        return JsonConvert.DeserializeObject<List<long>>(item.AllowedRoleIdsJson) ?? new List<long>(0);
    }

    public static string GetAllowedRoleIdsJson(this ICollection<long> roleIds)
    {
        if (roleIds == null || roleIds.Count == 0)
        {
            return null;
        }

        // Duplicates are dropped before serializing, and a null or empty input yields null rather
        // than an empty array.
        return JsonConvert.SerializeObject(roleIds.Distinct().ToList());
    }

    public static string GetValidRedirectUrisJsonUrl(this ICollection<string> validRedirectUris)
    {
        if (!validRedirectUris.FastAny())
        {
            // An empty redirect list is stored as an empty string, which the reader above treats
            // the same as null.
            return string.Empty;
        }

        return JsonConvert.SerializeObject(validRedirectUris);
    }
}
