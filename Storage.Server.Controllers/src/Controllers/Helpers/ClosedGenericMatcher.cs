/*
 * Finds the closed generic form of a generic type definition that a given type is or implements.
 * ExtractGenericInterface first checks the queried type itself and then hands off to
 * GetGenericInstantiation. GetGenericInstantiation scans the type's interfaces and, if none match,
 * repeats the scan on each base type in turn.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System;
using System.Reflection;

namespace Storage.Server.Controllers.Controllers.Helpers;

internal static class ClosedGenericMatcher
{
    /// <summary>
    /// Both arguments must be non-null. interfaceType is meant to be an open definition such as
    /// IEnumerable&lt;&gt;, because matching compares generic type definitions.
    /// </summary>
    public static Type? ExtractGenericInterface(Type? queryType, Type interfaceType)
    {
        if (queryType is null)
        {
            throw new ArgumentNullException(nameof(queryType));
        }

        if (interfaceType is null)
        {
            throw new ArgumentNullException(nameof(interfaceType));
        }

        if (IsGenericInstantiation(queryType, interfaceType))
        {
            return queryType;
        }

        return GetGenericInstantiation(queryType, interfaceType);
    }

    static bool IsGenericInstantiation(Type candidate, Type interfaceType)
    {
        // Non-generic candidates never match, and neither does any candidate when interfaceType is
        // not a generic type definition.
        return candidate.IsGenericType && (candidate.GetGenericTypeDefinition() == interfaceType);
    }

    static Type? GetGenericInstantiation(Type? queryType, Type interfaceType)
    {
        var interfaces = queryType?.GetInterfaces()!;

        Type? instantiation = null;

        for (int i = 0; i < interfaces.Length; i++)
        {
            var candidate = interfaces[i];

            // If the type implements the interface more than once, the match whose FullName sorts
            // first ordinally wins, so the result is deterministic. For example, IEnumerable<int>
            // beats IEnumerable<string> because "System.Int32" sorts before "System.String".
            if (IsGenericInstantiation(candidate, interfaceType))
            {
                if (instantiation == null) instantiation = candidate;
                else if (StringComparer.Ordinal.Compare(candidate.FullName, instantiation.FullName) < 0)
                {
                    instantiation = candidate;
                }
            }
        }
        if (instantiation != null)
        {
            return instantiation;
        }

        var baseType = queryType?.BaseType;

        // Reaching a type with no base, such as object, ends the walk with null.
        if (baseType == null)
        {
            return null;
        }

        return GetGenericInstantiation(baseType, interfaceType);
    }
}
