namespace Storage.Server.Services.Impl.Auth;

using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Models;

/// <summary>
/// Scope helpers for the OAuth 2.0 / OIDC code grant (authorization server):
/// which scopes are exposed, and how they resolve.
/// </summary>
public static class OidcScopes
{
    public const String OpenId = "openid";
    public const String Profile = "profile";
    public const String Email = "email";
    public const String Groups = "groups";

    /// <summary>
    /// The scopes this authorization server supports, in display order.
    /// </summary>
    public static readonly String[] Supported = { OpenId, Profile, Email, Groups };

    /// <summary>
    /// Resolve a requested scope set against the client's allowed scopes.
    /// Requested scopes that are not registered are dropped. A client with no
    /// registered allowed scopes (empty / unset) is unrestricted and the
    /// requested set is granted as-is.
    /// </summary>
    public static HashSet<String> Grant(HashSet<String> requested, String allowedScopes)
    {
        // A null request becomes an empty set, so the result is never null.
        requested ??= new HashSet<String>(StringComparer.Ordinal);

        HashSet<String> allowed = Parse(allowedScopes);

        // With no allowed scopes the caller's own set is returned, not a copy, so later changes to
        // it show through.
        if (allowed.Count == 0)
        {
            return requested;
        }

        HashSet<String> granted = new HashSet<String>(requested, StringComparer.Ordinal);
        // Keeps only scopes present in both sets, compared ordinally, so "OpenId" does not match
        // "openid".
        granted.IntersectWith(allowed);

        return granted;
    }

    /// <summary>
    /// Canonical space-delimited scope string from a granted set, preserving
    /// the supported ordering (openid profile email groups).
    /// </summary>
    public static String Join(IEnumerable<String> scopes)
    {
        List<String> ordered = (scopes ?? Enumerable.Empty<String>())
            .Where(s => !String.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s =>
            {
                Int32 index = Array.IndexOf(Supported, s);
                return index < 0 ? Int32.MaxValue : index;
            })
            .ThenBy(s => s, StringComparer.Ordinal)
            .ToList();

        // Returns null rather than an empty string when nothing remains.
        return ordered.Count == 0 ? null : String.Join(' ', ordered);
    }

    /// <summary>
    /// Display names of a user's group-like roles (Group/ReadAccess/
    /// WriteAccess/ExecuteAccess/CreateAccess/RenameAccess/DeleteAccess),
    /// distinct and sorted.
    /// </summary>
    public static List<String> GroupNames(IEnumerable<Role> roles)
    {
        return (roles ?? Enumerable.Empty<Role>())
            .Where(r => r is not null && GroupRoleTypes.Contains(r.Type) && !String.IsNullOrWhiteSpace(r.Name))
            .Select(r => r.Name.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Splits on single spaces and drops empty or padded pieces, so "openid  email " gives
    /// {"openid", "email"}; duplicates collapse.
    /// </summary>
    public static HashSet<String> Parse(String scope)
    {
        HashSet<String> result = new HashSet<String>(StringComparer.Ordinal);

        if (String.IsNullOrWhiteSpace(scope))
        {
            return result;
        }

        foreach (String part in scope.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            result.Add(part);
        }

        return result;
    }

    private static readonly HashSet<RoleType> GroupRoleTypes = new HashSet<RoleType>
    {
        RoleType.Group,
        RoleType.ReadAccess,
        RoleType.WriteAccess,
        RoleType.ExecuteAccess,
        RoleType.CreateAccess,
        RoleType.RenameAccess,
        RoleType.DeleteAccess
    };
}
