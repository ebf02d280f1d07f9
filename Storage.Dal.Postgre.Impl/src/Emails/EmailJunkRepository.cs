/*
 * Stores per-mailbox spam filter statistics in PostgreSQL: a corpus row with total ham and spam
 * message counts, token rows with per-token counts, and a trained marker per message recording the
 * label it was last trained as. GetCorpus and GetTokens read the counts back. Train changes both
 * count tables in one transaction, undoing a message's earlier label before applying the new one,
 * so a message is counted under one label at a time. Apply performs the upserts and clamps every
 * count at zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails;

/// <inheritdoc cref="IEmailJunkRepository"/>
public sealed class EmailJunkRepository : RepositoryBase, IEmailJunkRepository
{
    public EmailJunkRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Returns a default-constructed corpus rather than null when the mailbox has no corpus row
    /// yet.
    /// </summary>
    public EmailJunkCorpus GetCorpus(long userEmailId)
    {
        using IDbConnection connection = GetConnection();
        return connection.Query<EmailJunkCorpus>("SELECT \"HamCount\",\"SpamCount\" FROM public.\"EmailJunkCorpus\" WHERE \"UserEmailId\"=:userEmailId",
            new { userEmailId }).FirstOrDefault() ?? new EmailJunkCorpus();
    }

    public List<EmailJunkToken> GetTokens(long userEmailId, IReadOnlyCollection<string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // An empty set returns without a query. Tokens with no stored row are simply absent from
        // the result, and duplicates are removed before the array is bound.
        if (tokens.Count == 0) return [];
        using IDbConnection connection = GetConnection();
        return connection.Query<EmailJunkToken>("SELECT \"Token\",\"HamCount\",\"SpamCount\" FROM public.\"EmailJunkTokens\" WHERE \"UserEmailId\"=:userEmailId AND \"Token\"=ANY(:tokens)",
            new { userEmailId, tokens = tokens.Distinct().ToArray() }).ToList();
    }

    /// <summary>
    /// Returns false when the message is already trained with the same label, leaving counts
    /// untouched. Returns true after counting or relabeling it.
    /// </summary>
    public bool Train(long userEmailId, long messageId, bool isSpam, IReadOnlyCollection<string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // Distinct is required because a PostgreSQL ON CONFLICT DO UPDATE statement may not touch
        // the same row twice. The ordinal sort makes every call upsert token rows in the same
        // order.
        string[] uniqueTokens = [.. tokens.Distinct().OrderBy(x => x, StringComparer.Ordinal)];
        using IDbConnection connection = GetConnection();
        using IDbTransaction transaction = connection.BeginTransaction();
        //Faqat marker qatorini qulflab olinadi. EmailJunkTokens/Corpus'dagi ziddiyatli yozishlar PostgreSQLning ichki qatorni yangilash tartiblashi uchun
        //update() ichki tiqilish yuzaga chiqarmaydi.
        bool? oldSpam = connection.Query<bool?>("SELECT \"IsSpam\" FROM public.\"EmailJunkTrained\" WHERE \"MessageId\"=:messageId FOR UPDATE", new { messageId }, transaction).FirstOrDefault();
        if (oldSpam == isSpam)
        {
            transaction.Rollback();
            return false;
        }
        // Relabeling subtracts the old label first: a message previously trained as spam loses one
        // spam count, otherwise one ham count; the next call then adds one to the new label. For
        // example, spam to ham runs Apply(0,-1) and then Apply(1,0).
        if (oldSpam is not null) Apply(connection, transaction, userEmailId, uniqueTokens, oldSpam.Value ? 0 : -1, oldSpam.Value ? -1 : 0);
        Apply(connection, transaction, userEmailId, uniqueTokens, isSpam ? 0 : 1, isSpam ? 1 : 0);
        // The marker is written last, inside the same transaction, so disposing without Commit
        // rolls back the counts and the marker together.
        connection.Execute("INSERT INTO public.\"EmailJunkTrained\" (\"MessageId\",\"UserEmailId\",\"IsSpam\") VALUES (:messageId,:userEmailId,:isSpam) ON CONFLICT (\"MessageId\") DO UPDATE SET \"IsSpam\"=:isSpam,\"TrainedAt\"=timezone('utc', now())",
            new { messageId, userEmailId, isSpam }, transaction);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Adds the ham and spam deltas to each token row and to the corpus row, and GREATEST keeps
    /// counts from going below zero. A missing row is created with max(delta,0), so a delta of -1
    /// on an unseen token inserts 0.
    /// </summary>
    private static void Apply(IDbConnection connection, IDbTransaction transaction, long userEmailId, string[] tokens, int ham, int spam)
    {
        // The corpus row is still updated when the message produced no tokens, so message totals
        // change either way.
        if (tokens.Length > 0)
            connection.Execute("INSERT INTO public.\"EmailJunkTokens\" (\"UserEmailId\",\"Token\",\"HamCount\",\"SpamCount\") SELECT :userEmailId, t, GREATEST(:ham,0), GREATEST(:spam,0) FROM unnest(CAST(:tokens AS text[])) AS t ON CONFLICT (\"UserEmailId\",\"Token\") DO UPDATE SET \"HamCount\"=GREATEST(public.\"EmailJunkTokens\".\"HamCount\"+:ham,0),\"SpamCount\"=GREATEST(public.\"EmailJunkTokens\".\"SpamCount\"+:spam,0)",
                new { userEmailId, ham, spam, tokens }, transaction);
        connection.Execute("INSERT INTO public.\"EmailJunkCorpus\" (\"UserEmailId\",\"HamCount\",\"SpamCount\") VALUES (:userEmailId,GREATEST(:ham,0),GREATEST(:spam,0)) ON CONFLICT (\"UserEmailId\") DO UPDATE SET \"HamCount\"=GREATEST(public.\"EmailJunkCorpus\".\"HamCount\"+:ham,0),\"SpamCount\"=GREATEST(public.\"EmailJunkCorpus\".\"SpamCount\"+:spam,0)",
            new { userEmailId, ham, spam }, transaction);
    }
}
