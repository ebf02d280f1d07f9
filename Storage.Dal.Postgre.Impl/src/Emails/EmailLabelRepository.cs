/*
 * Persists mail labels per owner in PostgreSQL. Save inserts new labels, deduplicated by an MD5 of
 * owner and name, or updates existing ones by Id, and writes the resolved Id back into each item.
 * Get lists an owner's labels together with those that have no owner. Delete removes a label only
 * when the owner matches, and SetLabelsOrder rewrites display orders in one batch statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;

namespace Storage.Dal.Postgre.Impl.Emails;

#region Query common

/// <inheritdoc cref="IEmailLabelRepository" />
public sealed class EmailLabelRepository : RepositoryBase, IEmailLabelRepository
{
    private const string Select =
        "SELECT \"Id\" " +
        ",\"Name\" " +
        ",\"OwnerId\"" +
        ",\"Hash\"" +
        ",\"Color\"" +
        ",\"Order\"" +
        " FROM public.\"EmailLabels\"";

    public EmailLabelRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
    {
    }

    public List<EmailLabel> Save(List<EmailLabel> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using IDbConnection connection = GetConnection();
        foreach (EmailLabel l in items)
        {
            // The hash identifies a label by owner and name: owner 3 with name Work hashes the
            // text 3_Work. Saving the same pair again therefore finds the first stored row instead
            // of adding another.
            string hash = $"{l.OwnerId}_{l.Name}".ComputeMd5String();
            string sql =
                " INSERT INTO public.\"EmailLabels\" " +
                " (\"Name\" " +
                ",\"Hash\"" +
                ",\"OwnerId\"" +
                ",\"Color\"" +
                ",\"Order\") " +
                "SELECT :Name" +
                ",:hash" +
                ",:OwnerId" +
                ",:Color" +
                ",:Order" +
                " " +
                "WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"EmailLabels\" AS c " +
                " WHERE c.\"Hash\"=:hash); " +
                "SELECT \"Id\" FROM public.\"EmailLabels\" WHERE \"Hash\"=:hash ORDER BY \"Id\" LIMIT 1;";

            // A positive Id switches to an update restricted to the same owner. The trailing
            // SELECT :Id echoes the incoming Id, so l.Id keeps the value it was given.
            if (l.Id > 0)
            {
                sql = "UPDATE public.\"EmailLabels\" " +
                      "SET \"Color\"=:Color, " +
                      "\"Hash\"=:hash,\"Name\"=:name,\"Order\" =:Order " +
                      "WHERE \"Id\"=:Id AND \"OwnerId\"=:OwnerId; SELECT :Id;";
            }

            // When the insert is skipped as a duplicate, the trailing SELECT gives the existing
            // label's Id.
            l.Id = connection.ExecuteScalar<long>(sql, new { hash, l.Name, l.Id, l.OwnerId, l.Color, l.Order });
        }

        return items;
    }

    public List<EmailLabel> Get(long userId)
    {
        using IDbConnection connection = GetConnection();

        // Rows with a NULL owner are included, so labels without an owner appear in every user's
        // list.
        string sql = @"SELECT ""Id"" ,""Name"" ,""OwnerId"",""Hash"",""Color"",""Order"" FROM public.""EmailLabels"" WHERE ""OwnerId""=:userId OR ""OwnerId"" is NULL ";
        List<EmailLabel> result = connection.Query<EmailLabel>(sql, new { userId }).ToList();

        return result;
    }

    public void Delete(long id, long userId)
    {
        using IDbConnection connection = GetConnection();

        string sql = @"DELETE FROM public.""EmailLabels"" WHERE ""Id""=:id AND  ""OwnerId""=:userId ";
        connection.Execute(sql, new { id, userId });
    }

    public void SetLabelsOrder(long[] ids, int[] orders)
    {
        using IDbConnection connection = GetConnection();
        // unnest pairs the two arrays by position: ids [5,7] with orders [1,2] sets label 5 to
        // order 1 and label 7 to order 2. Ids with no matching row are ignored.
        const string sql = "UPDATE public.\"EmailLabels\" AS ef SET \"Order\" = ord.new_order FROM unnest(@ids, @orders) AS ord(id, new_order) WHERE ef.\"Id\" = ord.id;";
        connection.Execute(sql, new { ids, orders });
    }
}

#endregion
