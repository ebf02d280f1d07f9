/*
 * Records which source users and documents were exported and the target ids they received.
 * ExportedUsers maps a source user id to a target user id and tenant, and ExportedDocuments maps a
 * source document id to a target id. Both tables are written only when the FromId is not yet
 * present. Documents are looked up by source id, and users by target id or by the target's
 * customer.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Helpers;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class ExportedDocumentRepository : RepositoryBase, IExportedDocumentRepository
{
    public ExportedDocumentRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public void Save(string fromUserId, long toId, int tenant)
    {
        using IDbConnection connection = GetConnection();
        {
            // The NOT EXISTS guard makes a second Save for the same source user a no-op, leaving
            // the first target and tenant in place.
            string sSql = "INSERT INTO public.\"ExportedUsers\" (\"FromId\" ,\"ToId\",\"TenantId\") " +
                " SELECT  :FromId ,:ToId,:Tenant WHERE Not exists(SELECT \"FromId\" FROM public.\"ExportedUsers\" d " +
                " WHERE d.\"FromId\"=:FromId);";
            connection.Execute(sSql, new { FromId = fromUserId, ToId = toId, Tenant = tenant }, commandType: CommandType.Text);
        }
    }

    public void Save(List<ExportedDocumentOrDirectory> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        using IDbConnection connection = GetConnection();
        // Each item runs as its own statement without a transaction, so items before a failing one
        // stay saved.
        foreach (ExportedDocumentOrDirectory item in items)
        {
            string sSql = "INSERT INTO public.\"ExportedDocuments\" (\"FromId\" ,\"ToId\") " +
                " SELECT  :FromId ,:ToId WHERE Not exists(SELECT \"FromId\" FROM public.\"ExportedDocuments\" d " +
                " WHERE d.\"FromId\"=:FromId);";
            connection.Execute(sSql, new { item.FromId, item.ToId}, commandType: CommandType.Text);
        }
    }

    public ExportedDocumentOrDirectory GetByFromId(long id)
    {
        string sSql = "SELECT \"ToId\",\"FromId\" FROM public.\"ExportedDocuments\" d " +
            " WHERE d.\"FromId\"=:FromId LIMIT 1;";

        using IDbConnection connection = GetConnection();
        ExportedDocumentOrDirectory directory = connection.QueryFirstOrDefault<ExportedDocumentOrDirectory>(sSql, new { FromId = id });
        return directory;
    }

    public List<ExportedUser> GetUsers(List<long> userIds)
    {
        // An empty list returns an empty result without opening a connection.
        if (!userIds.FastAny())
        {
            return new List<ExportedUser>(0);
        }

        // Filters on ToId, so the ids passed are target user ids; they are matched in one query
        // through ANY with an array.
        string sSql = "SELECT \"FromId\" ,\"ToId\",\"TenantId\" FROM public.\"ExportedUsers\" d " +
            " WHERE d.\"ToId\" = ANY(:ids)";

        using IDbConnection connection = GetConnection();
        return connection.Query<ExportedUser>(sSql, new { ids = userIds.ToArray() }).ToList();
    }

    public ExportedUser GetSingleUsers(int customerId)
    {
        // Finds exported users whose target user belongs to the customer. With no ORDER BY, which
        // of several matches is returned is not fixed, and the result is null when none match.
        string sSql = "SELECT \"FromId\" ,\"ToId\",\"TenantId\" FROM public.\"ExportedUsers\" d " +
            " WHERE d.\"ToId\" IN (SELECT \"Id\" FROM public.\"Users\" u WHERE u.\"CustomerId\"=:customerId)";

        using IDbConnection connection = GetConnection();
        ExportedUser? res = connection.Query<ExportedUser>(sSql, new { customerId }).FirstOrDefault();
        return res;
    }

    public void DeleteByFromId(long id)
    {
        using IDbConnection connection = GetConnection();
        {
            string sSql = "DELETE FROM public.\"ExportedDocuments\" " +
                " WHERE  \"FromId\"=:FromId;";
            connection.Execute(sSql, new { FromId = id }, commandType: CommandType.Text);
        }
    }
}
