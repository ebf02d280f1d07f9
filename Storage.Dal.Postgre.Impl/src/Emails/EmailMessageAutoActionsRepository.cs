/*
 * Records automatic actions taken on messages of one mailbox, each keyed by message hash code,
 * action type and target, so they can later be looked up or cleared. Save inserts each item
 * separately and ignores rows that already exist. Get and Delete work on a list of hashes within
 * one mailbox and do nothing for an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;

namespace Storage.Dal.Postgre.Impl.Emails;

#region Query common

/// <inheritdoc cref="IEmailMessageAutoActionsRepository" />
public sealed class EmailMessageAutoActionsRepository : RepositoryBase, IEmailMessageAutoActionsRepository
{
    private const string Select =
        "SELECT \"HashCode\" " +
        ",\"UserEmailId\" " +
        ",\"ActionType\"" +
        ",\"ToSend\"" +
        ",\"Timestamp\"" +
        " FROM public.\"EmailMessageAutoActions\"";

    public EmailMessageAutoActionsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
    {
    }

    public List<EmailMessageAutoActions> Save(List<EmailMessageAutoActions> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using IDbConnection connection = GetConnection();
        // Items are inserted one statement at a time on a shared connection with no surrounding
        // transaction, so items before a failing one remain stored.
        foreach (EmailMessageAutoActions item in items)
        {
            // The conflict target covers all four key columns. Saving an identical action again
            // does nothing, while a different ToSend or ActionType for the same hash adds a new
            // row.
            const string sql =
                " INSERT INTO public.\"EmailMessageAutoActions\" " +
                " (\"HashCode\" " +
                ",\"UserEmailId\"" +
                ",\"ActionType\"" +
                ",\"ToSend\") " +
                "SELECT :HashCode" +
                ",:UserEmailId" +
                ",:ActionType" +
                ",:ToSend on conflict (\"UserEmailId\", \"HashCode\" ,\"ActionType\",\"ToSend\") do nothing ;";

            connection.Execute(sql, new {item.HashCode, item.UserEmailId, item.ActionType, item.ToSend});
        }

        // Items are returned as passed in; generated values such as Timestamp are not read back.
        return items;
    }

    public List<EmailMessageAutoActions> Get(List<string> hashList, long userEmailId)
    {
        ArgumentNullException.ThrowIfNull(hashList);

        // Skips the query for an empty list. Otherwise ANY matches every listed hash, and hashes
        // without rows add nothing to the result.
        if (hashList.Count == 0)
            return [];

        using IDbConnection connection = GetConnection();
        string sql = @"SELECT ""HashCode"" ,""UserEmailId"" ,""ActionType"",""ToSend"",""Timestamp"" FROM public.""EmailMessageAutoActions"" WHERE ""HashCode"" = ANY(:hashList) AND ""UserEmailId""=:userEmailId ";

        List<EmailMessageAutoActions> result = connection.Query<EmailMessageAutoActions>(sql, new { hashList, userEmailId })
            .ToList();

        return result;
    }

    public void Delete(List<string> hashList, long userEmailId)
    {
        ArgumentNullException.ThrowIfNull(hashList);

        // An empty list returns without opening a connection. Only rows of the given mailbox are
        // removed, even when another mailbox stores the same hash.
        if (hashList.Count == 0)
            return;

        using IDbConnection connection = GetConnection();
        string sql = @"DELETE FROM public.""EmailMessageAutoActions"" WHERE ""HashCode"" = ANY(:hashList) AND ""UserEmailId""=:userEmailId ";

        connection.Execute(sql, new {hashList, userEmailId});
    }
}

#endregion
