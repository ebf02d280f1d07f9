/*
 * Keeps the link table between quotas and file groups in PostgreSQL through Dapper. Each method
 * opens its own connection from the base class and disposes it on return. Writes replace a quota's
 * whole set of links, and IsGroupUsed checks whether any quota still refers to a file group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Dal;
using Dapper;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Contracts.Helpers;

namespace Storage.Dal.Postgre.Impl.UserQuotas;

/// <summary>
/// Репозиторий-мост "квота ↔ группа файлов".
/// </summary>
public sealed class QuotaFileGroupsRepository : RepositoryBase, IQuotaFileGroupsRepository
{
    public QuotaFileGroupsRepository(IConnectionProvider connectionProvider) 
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public List<Int64> GetFileGroupIds(long quotaId)
    {
        using var connection = GetConnection();
        var sql = """SELECT "FileGroupId" FROM public."QuotaFileGroups" WHERE "QuotaId" = :quotaId""";
        return connection.Query<Int64>(sql, new { quotaId }).ToList();
    }

    public List<QuotaFileGroupRelation> GetRelationsByQuotaIds(List<Int64> quotaIds)
    {
        // An empty id list returns an empty list without opening a connection or sending a query.
        if (!quotaIds.FastAny())
        {
            return new List<QuotaFileGroupRelation>(0);
        }
        
        // ANY matches all requested quotas in one round trip, and the row Id is read along with
        // the pair.
        const string select = """SELECT "Id", "QuotaId", "FileGroupId" FROM public."QuotaFileGroups" WHERE "QuotaId" = ANY(:quotaIds)""";

        using var connection = GetConnection();
        return connection.Query<QuotaFileGroupRelation>(select, new
        {
            quotaIds
        }).ToList();
    }

    public void SetQuotaFileGroups(long quotaId, List<long> fileGroupIds)
    {
        using var connection = GetConnection();
        
        // Воссоздаем записи для этой квоты
        var sqlDelete = """DELETE FROM public."QuotaFileGroups" WHERE "QuotaId" = :quotaId""";
        // Every existing link for the quota is removed first, so the call replaces the set; an
        // empty list leaves the quota with no file groups.
        connection.Execute(sqlDelete, new { quotaId });

        if (fileGroupIds.FastAny())
        {
            // Distinct drops repeated ids, so [5, 5, 7] inserts two rows, not three.
            var selection = fileGroupIds.Distinct().Select(id => new QuotaFileGroupRelation
            {
                QuotaId = quotaId,
                FileGroupId = id
            });

            const string sqlInsert = """INSERT INTO public."QuotaFileGroups" ("QuotaId","FileGroupId") VALUES(:QuotaId,:FileGroupId)""";

            // Dapper runs the insert once for each element of the list.
            connection.Execute(sqlInsert, selection.ToList());
        }
    }

    public bool IsGroupUsed(long fileGroupId)
    {
        using var connection = GetConnection();
        // LIMIT 1 lets the database stop at the first matching link, since only existence matters.
        var sql = """SELECT 1 FROM public."QuotaFileGroups" WHERE "FileGroupId" = :fileGroupId LIMIT 1""";
        return connection.Query<object>(sql, new { fileGroupId }).Any();
    }
}
