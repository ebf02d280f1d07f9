/*
 * Turns an ExternalLinkListRequest into a list of SQL predicate strings plus matching Dapper
 * parameters for a query over external links. Build adds the fixed lifetime predicate first, then
 * each private Add* helper appends zero or more predicates; any predicate containing OR is wrapped
 * in parentheses so it stays a single entry. The predicates refer to the aliases sl, sle, u, file,
 * doc and docdir, which the consuming query must define. Scalar filters go through named
 * parameters, while id and enum lists are inlined as invariant-culture numbers. GetSortField and
 * GetSortOrder supply the ORDER BY pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Enums;
using Storage.Server.Contracts.Helpers;

namespace Storage.Dal.Postgre.Impl.Files;

/// <summary>
/// Билдер SQL-условий для фильтрации ExternalLink.
/// </summary>
public static class ExternalLinkStatisticsConditionsBuilder
{
    /// <summary>
    /// Папка объекта ссылки ("DirectoryId" файла, затем документа, иначе сама сущность ссылки).
    /// </summary>
    private const string ObjectDirectoryId =
        "COALESCE(file.\"DirectoryId\", doc.\"DirectoryId\", sl.\"EntityId\")";

    /// <summary>
    /// Условие принадлежности папки ({alias}."Id") к предкам папки объекта ссылки
    /// через таблицу DirectoryHierarchies.
    /// </summary>
    private static string IsAncestor(string alias) =>
        $"{alias}.\"Id\" = ANY(ARRAY(SELECT dh.\"ParentId\" FROM public.\"DirectoryHierarchies\" dh WHERE dh.\"DirectoryId\" = {ObjectDirectoryId}))";

    /// <summary>
    /// Тип корневой папки объекта ссылки.
    /// </summary>
    public static readonly string RootFolderTypeExpression = $"(SELECT root.\"Type\" FROM public.\"DocumentDirectories\" root WHERE {IsAncestor("root")} AND root.\"ParentId\" IS NULL LIMIT 1)";

    /// <summary>
    /// Строит SQL условия и параметры на основе запроса фильтрации.
    /// </summary>
    public static (List<string> Conditions, DynamicParameters Parameters) Build(
        ExternalLinkListRequest request,
        ICollection<int>? allowedCustomerIds)
    {
        ArgumentNullException.ThrowIfNull(request);
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // This predicate is added on every call, and its value 10 is fixed here rather than taken
        // from the request.
        conditions.Add("sl.\"LifeTime\" =:LifeTime");
        parameters.Add(":LifeTime", 10);

        // Only a null collection skips the customer restriction; any non-null collection produces
        // an IN predicate on the u alias.
        AddCustomerCondition(conditions, allowedCustomerIds);
        AddIdConditions(conditions, parameters, request);
        AddEntityTypeConditions(conditions, request);
        AddUserConditions(conditions, parameters, request);
        AddDateConditions(conditions, parameters, request);
        AddExpirationDateConditions(conditions, parameters, request);
        AddNameConditions(conditions, parameters, request);
        AddAccessTypeConditions(conditions, parameters, request);
        AddHasPasswordCondition(conditions, request);
        AddRootFolderTypeConditions(conditions, request);
        AddIsExpiredCondition(conditions, request);
        AddOwnerConditions(conditions, request);
        AddModifiedDateConditions(conditions, parameters, request);

        // Conditions and parameters are returned together because the parameter names used inside
        // the predicates must match those added to this DynamicParameters instance.
        return (conditions, parameters);
    }

    /// <summary>
    /// Unknown enum values fall back to the creation timestamp, so the result is always one of four
    /// fixed column expressions and never text from the request.
    /// </summary>
    internal static string GetSortField(ExternalLinkStatisticsSort sortField)
    {
        return sortField switch
        {
            ExternalLinkStatisticsSort.ExternalLinkCreateDate => "sl.\"Timestamp\"",
            ExternalLinkStatisticsSort.ExpirationDate => "sl.\"ExpirationDate\"",
            ExternalLinkStatisticsSort.LastAccessDate => "sle.\"LastAccessDate\"",
            ExternalLinkStatisticsSort.IsEnabled => "sle.\"IsEnabled\"",
            _ => "sl.\"Timestamp\""
        };
    }

    /// <summary>
    /// Нужны ли выборке FILE/DOCUMENT/SEARCHABLE-join'ы для фильтрации запроса.
    /// </summary>
    public static bool RequiresEntityJoins(ExternalLinkListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Returns true when any filter that references the file, doc or docdir aliases is set,
        // including RootFolderTypes, whose ancestor lookup goes through file and doc. This lets
        // the caller leave those joins out otherwise.
        return !string.IsNullOrWhiteSpace(request.EntityName) ||
               !string.IsNullOrWhiteSpace(request.Query) ||
               request.RootFolderTypes.FastAny() ||
               request.OwnerIds.FastAny() ||
               request.ModifiedDateFrom.HasValue ||
               request.ModifiedDateTo.HasValue;
    }

    internal static string GetSortOrder(SortMode sortMode)
    {
        // Ascending yields no keyword, so SQL's default ascending order applies; every other
        // SortMode value sorts descending.
        return sortMode == SortMode.Ascending ? "" : "DESC";
    }

    private static void AddCustomerCondition(List<string> conditions, ICollection<int>? allowedCustomerIds)
    {
        if (allowedCustomerIds != null)
        {
            // Ids are formatted with the invariant culture so the inlined numbers never pick up
            // locale-specific formatting.
            var customerIdsJoin = allowedCustomerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
            conditions.Add($"u.\"CustomerId\" IN ({customerIdsJoin})");
        }
    }

    private static void AddIdConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        // Id and Ids are checked independently; when both are set, two separate predicates are
        // added.
        if (request.Id.HasValue)
        {
            parameters.Add("id", request.Id.Value);
            conditions.Add("sl.\"Id\" = :id");
        }

        if (request.Ids.FastAny())
        {
            var idsJoin = request.Ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
            conditions.Add($"sl.\"Id\" IN ({idsJoin})");
        }
    }

    private static void AddEntityTypeConditions(List<string> conditions, ExternalLinkListRequest request)
    {
        if (request.EntityTypes.FastAny())
        {
            // Enum members are inlined as their integer values, so the column must store the
            // numeric codes.
            var entityTypesJoin = request.EntityTypes.ToInJoin(x => ((int)x).ToString(CultureInfo.InvariantCulture));
            conditions.Add($"sl.\"EntityType\" IN ({entityTypesJoin})");
        }
    }

    private static void AddUserConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        if (request.UserIds.FastAny())
        {
            var userIdsJoin = request.UserIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
            conditions.Add($"sl.\"UserId\" IN ({userIdsJoin})");
        }

        // IsEnabled is read from the sle alias rather than sl, so this filter depends on that
        // alias being present in the query.
        if (request.IsEnabled.HasValue)
        {
            parameters.Add("isEnabled", request.IsEnabled.Value);
            conditions.Add("sle.\"IsEnabled\" = :isEnabled");
        }
    }

    private static void AddDateConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        // Both bounds are inclusive and apply to the link's creation Timestamp, the same column
        // that the ExternalLinkCreateDate sort uses.
        if (request.FromDate.HasValue)
        {
            parameters.Add("fromDate", request.FromDate.Value);
            conditions.Add("sl.\"Timestamp\" >= :fromDate");
        }

        if (request.ToDate.HasValue)
        {
            parameters.Add("toDate", request.ToDate.Value);
            conditions.Add("sl.\"Timestamp\" <= :toDate");
        }
    }

    private static void AddExpirationDateConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        // Because a comparison with NULL is not true in SQL, links without an ExpirationDate drop
        // out as soon as either bound is set.
        if (request.ExpirationDateFrom.HasValue)
        {
            parameters.Add("expirationDateFrom", request.ExpirationDateFrom.Value);
            conditions.Add("sl.\"ExpirationDate\" >= :expirationDateFrom");
        }

        if (request.ExpirationDateTo.HasValue)
        {
            parameters.Add("expirationDateTo", request.ExpirationDateTo.Value);
            conditions.Add("sl.\"ExpirationDate\" <= :expirationDateTo");
        }
    }

    private static void AddNameConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.EntityName))
        {
            // Wrapping the value in % turns ILIKE into a case-insensitive substring match, so
            // "rep" matches "Annual Report"; any % or _ typed by the user also acts as a wildcard.
            parameters.Add("entityName", $"%{request.EntityName}%");
            conditions.Add("COALESCE(file.\"Name\", doc.\"Name\", docdir.\"Name\") ILIKE :entityName");
        }

        if (!string.IsNullOrWhiteSpace(request.Query))
        {
            parameters.Add("query", $"%{request.Query}%");
            // One parameter feeds three alternatives: the link Uid, the name of the linked file,
            // document or directory, or the name of any ancestor directory of the object's folder
            // found through DirectoryHierarchies.
            conditions.Add(
                "(sl.\"Uid\" ILIKE :query " +
                "OR COALESCE(file.\"Name\", doc.\"Name\", docdir.\"Name\") ILIKE :query " +
                "OR EXISTS (SELECT 1 FROM public.\"DocumentDirectories\" anc WHERE " + IsAncestor("anc") +
                " AND anc.\"Name\" ILIKE :query))");
        }
    }

    private static void AddAccessTypeConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        if (request.AccessTypes.FastAny())
        {
            var accessTypeConditions = new List<string>();
            // The values are materialised into a list so that the index i can give each one its
            // own parameter name: accessType0, accessType1, and so on.
            var accessTypesList = request.AccessTypes.ToList();

            for (int i = 0; i < accessTypesList.Count; i++)
            {
                var accessType = accessTypesList[i];
                var paramName = $":accessType{i}";

                // Проверка битовой маски
                accessTypeConditions.Add($"(sl.\"AccessType\" & {paramName}) = {paramName} ");
                // Example: a stored AccessType of 6 matches a requested 2, because 6 & 2 = 2, but
                // it does not match a requested 3, because 6 & 3 = 2, which differs from 3.
                parameters.Add(paramName, (int)accessType);
            }

            // The per-type checks are joined with OR, so a link passes when it carries all the
            // bits of at least one requested type.
            conditions.Add($"({string.Join(" OR ", accessTypeConditions)})");
        }
    }

    private static void AddHasPasswordCondition(List<string> conditions, ExternalLinkListRequest request)
    {
        if (request.HasPassword.HasValue)
        {
            // true requires a password that is both non-null and non-empty; false accepts either
            // form of absence.
            if (request.HasPassword.Value)
            {
                conditions.Add("sl.\"Password\" IS NOT NULL AND sl.\"Password\" <> ''");
            }
            else
            {
                conditions.Add("(sl.\"Password\" IS NULL OR sl.\"Password\" = '')");
            }
        }
    }

    private static void AddRootFolderTypeConditions(List<string> conditions, ExternalLinkListRequest request)
    {
        // Корневая папка определяется так же, как в RootFolderTypeExpression.
        if (!request.RootFolderTypes.FastAny())
        {
            return;
        }
        // EXISTS accepts the link if any parentless ancestor has one of the listed types, whereas
        // RootFolderTypeExpression returns only one such ancestor because of LIMIT 1.
        var typesJoin = request.RootFolderTypes.ToInJoin(x => ((int)x).ToString(CultureInfo.InvariantCulture));
        conditions.Add("EXISTS (SELECT 1 FROM public.\"DocumentDirectories\" root WHERE " + IsAncestor("root") +
            " AND root.\"ParentId\" IS NULL AND root.\"Type\" IN (" + typesJoin + "))");
    }

    private static void AddIsExpiredCondition(List<string> conditions, ExternalLinkListRequest request)
    {
        if (request.IsExpired.HasValue)
        {
            if (request.IsExpired.Value)
            {
                // The comparison uses the current UTC timestamp; a link with no ExpirationDate
                // never counts as expired, so the false branch includes the NULL case explicitly.
                conditions.Add("sl.\"ExpirationDate\" IS NOT NULL AND sl.\"ExpirationDate\" < timezone('utc', now())");
            }
            else
            {
                conditions.Add("(sl.\"ExpirationDate\" IS NULL OR sl.\"ExpirationDate\" >= timezone('utc', now()))");
            }
        }
    }

    private static void AddOwnerConditions(List<string> conditions, ExternalLinkListRequest request)
    {
        if (request.OwnerIds.FastAny())
        {
            // The owner comes from the first non-null of file, document and directory, so a link
            // whose object is missing from all three is excluded.
            var ownerIdsJoin = request.OwnerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
            conditions.Add($"COALESCE(file.\"OwnerId\", doc.\"OwnerId\", docdir.\"OwnerId\") IN ({ownerIdsJoin})");
        }
    }

    private static void AddModifiedDateConditions(List<string> conditions, DynamicParameters parameters, ExternalLinkListRequest request)
    {
        if (request.ModifiedDateFrom.HasValue)
        {
            parameters.Add("modifiedDateFrom", request.ModifiedDateFrom.Value);
            // The modification date is the file Timestamp, otherwise the document Date, otherwise
            // the directory Date; both bounds are inclusive.
            conditions.Add("COALESCE(file.\"Timestamp\", doc.\"Date\", docdir.\"Date\") >= :modifiedDateFrom");
        }

        if (request.ModifiedDateTo.HasValue)
        {
            parameters.Add("modifiedDateTo", request.ModifiedDateTo.Value);
            conditions.Add("COALESCE(file.\"Timestamp\", doc.\"Date\", docdir.\"Date\") <= :modifiedDateTo");
        }
    }
}
