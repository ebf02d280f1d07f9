/*
 * Reads and writes menu tiles in the MenuTails table for a customer, each call on its own
 * connection. Upsert chooses update or insert by Id, and insert writes the new key back into the
 * passed object. Delete removes the tile's role and user access-right rows and the tile itself in
 * one transaction. SetOrder is the only path that changes Order on an existing tile, because
 * Upsert's update leaves it alone.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.MenuTails;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Dal.Postgre.Impl.MenuTails;

public sealed class MenuTailsRepository : RepositoryBase, IMenuTailsRepository
{
    /// <summary>
    /// Shared column list with a trailing space so callers can append a WHERE clause directly;
    /// "Order" is listed twice.
    /// </summary>
    private const string _Select = "SELECT \"Id\", \"Order\", \"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"IconFileId\", \"CustomerId\", \"Order\" FROM public.\"MenuTails\" ";

    public MenuTailsRepository(IConnectionProvider connectionProvider) : base(connectionProvider
    , ConstsRepositories.StorageServerConnection)
    {
    }

    public MenuTail Upsert(MenuTail tail)
    {
        // A null tile returns null without opening a connection.
        if (tail is null)
        {
            return default;
        }

        var insertQuery = "INSERT INTO public.\"MenuTails\" (\"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"Order\", \"IconFileId\", \"CustomerId\") VALUES( :TitlesJson, :Url, :TailType, :Module, :Order, :IconFileId, :CustomerId ) RETURNING \"Id\"; ";
        var updateQuery = "UPDATE public.\"MenuTails\" SET \"TitlesJson\" = :TitlesJson, \"Url\" = :Url, \"TailType\" = :TailType, \"Module\" = :Module, \"IconFileId\" = :IconFileId, \"CustomerId\" = :CustomerId " +
            " WHERE \"Id\" = :Id ;";

        using var con = GetConnection();

        // Id 0 or below counts as new; for example Id 0 inserts and the tile comes back with the
        // generated Id, while Id 5 updates row 5 and leaves its Order as stored.
        if (tail.Id > 0)
        {
            con.Query(updateQuery,
                new
                {
                    tail.Id,
                    tail.TitlesJson,
                    tail.Url,
                    tail.TailType,
                    tail.Module,
                    tail.IconFileId,
                    tail.CustomerId
                });
        }
        else
        {
            tail.Id = con.ExecuteScalar<long>(insertQuery,
                new
                {
                    tail.TitlesJson,
                    tail.Url,
                    tail.TailType,
                    tail.Module,
                    tail.Order,
                    tail.IconFileId,
                    tail.CustomerId
                });
        }

        return tail;
    }

    /// <summary>
    /// Always inserts and never updates, and IconFileId is not written.
    /// </summary>
    public MenuTail AddDefaultModuleMenuTail(MenuTail tail)
    {
        if (tail is null)
        {
            return default;
        }

        var insertQuery = "INSERT INTO public.\"MenuTails\" (\"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"Order\", \"CustomerId\") VALUES( :TitlesJson, :Url, :TailType, :Module, :Order, :CustomerId ) RETURNING \"Id\"; ";

        using var con = GetConnection();
        tail.Id = con.ExecuteScalar<long>(insertQuery,
            new
            {
                tail.TitlesJson,
                tail.Url,
                tail.TailType,
                tail.Module,
                tail.Order,
                tail.CustomerId
            });

        return tail;
    }

    public void Delete(long id)
    {
        using var con = GetConnection();
        // Access-right rows pointing at the tile are deleted before the tile, and any failure
        // rolls all three deletes back before rethrowing.
        using var transaction = con.BeginTransaction();
        {
            var parameters = new
            {
                entityType = EntityTypes.MenuTail,
                id
            };

            var deleteRoleRightsQuery = "DELETE FROM public.\"RoleAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" = :id";
            var deleteUserRightsQuery = "DELETE FROM public.\"UserAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" = :id";
            var deleteMenuTailQuery = "DELETE FROM public.\"MenuTails\" WHERE \"Id\" = :id";

            try
            {
                con.Execute(deleteRoleRightsQuery, parameters, transaction);
                con.Execute(deleteUserRightsQuery, parameters, transaction);

                con.Execute(deleteMenuTailQuery, new { id }, transaction);

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// All order updates share one transaction committed after the loop; an empty sequence commits
    /// with no changes.
    /// </summary>
    public void SetOrder(IEnumerable<MenuTailOrder> orders)
    {
        ArgumentNullException.ThrowIfNull(orders, nameof(orders));

        var updateQuery = "UPDATE public.\"MenuTails\" SET \"Order\" = :Order WHERE \"Id\" = :TailId ;";

        using var con = GetConnection();
        var transaction = con.BeginTransaction();

        foreach (var item in orders)
        {
            con.Execute(updateQuery, new { item.Order, item.TailId }, transaction);
        }

        transaction.Commit();
    }

    /// <summary>
    /// The customer filter is always applied; module values are inlined as integers, so values 1
    /// and 3 add "Module" in (1,3). When FastAny reports no modules, tiles of every module are
    /// returned, sorted by Order.
    /// </summary>
    public List<MenuTail> GetTails(long customerId, List<Modules> modules = default)
    {
        var query = _Select;
        List<string> conditions = new(2);

        conditions.Add("\"CustomerId\" = :CustomerId");

        if (modules.FastAny())
        {
            conditions.Add("\"Module\" in (" + string.Join(",", modules.Select(x => ((int)x).ToString())) + ")");
        }

        query += "WHERE " + string.Join(" AND ", conditions) + " ORDER BY \"Order\" ";

        using var con = GetConnection();
        return con.Query<MenuTail>(query, new { CustomerId = customerId }).ToList();
    }

    public MenuTail GetTailById(long id)
    {
        var query = _Select + "WHERE \"Id\" = :Id";

        using var con = GetConnection();
        // Returns null when no row has that Id.
        return con.QueryFirstOrDefault<MenuTail>(query, new { Id = id });
    }

    /// <summary>
    /// The WHERE clause has no customer filter, so every tile of that module gets the new Url,
    /// whatever its customer.
    /// </summary>
    public void SetModuleUrl(Modules module, string url)
    {
        string query = "UPDATE public.\"MenuTails\" SET \"Url\" = :url" +
                       " WHERE \"Module\" = :module";

        using var con = GetConnection();
        con.Query<MenuTail>(query, new { url = url, module = module });
    }
}
