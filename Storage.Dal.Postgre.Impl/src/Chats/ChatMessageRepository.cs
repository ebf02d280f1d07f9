/*
 * Stores and reads chat messages in PostgreSQL through Dapper, with each message's metadata in
 * ChatMessages and its text in ChatMessageContents, linked by ChatMessageId. Save writes both rows
 * in one statement, Get builds a filtered and paged query that also pulls the sender's Jid, and
 * UpdateStatus changes the status and optionally the text. Each method opens its own connection
 * from GetConnection and disposes it on return.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Chats
{
    using Npgsql;
    using Server.Contracts.Chat.Entities;
    using Server.Contracts.Chat.Repositories;
    using Server.Contracts.Helpers;
    using Storage.Server.Dal;

    public sealed class ChatMessageRepository: RepositoryBase, IChatMessageRepository
    {
        public ChatMessageRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        public ChatMessage Save(ChatMessage message)
        {
            using IDbConnection dbConnection = this.GetConnection();
            // The first CTE inserts the message and returns its new Id, the second inserts the
            // content row under that Id, and the final SELECT hands the Id to ExecuteScalar, so
            // both rows are written by a single statement.
            message.Id = dbConnection.ExecuteScalar<long>(sql: @"WITH m AS (INSERT INTO public.""ChatMessages"" (""FromId"",  ""RoomId"",   ""Status"",   ""Date"",  ""IsEncrypt"",  ""Type"",""ExternalId"")  VALUES(:FromId,    :RoomId,     :Status,   :Date,   :IsEncrypt,   :Type,:ExternalId)  RETURNING ""Id""), c AS (INSERT INTO public.""ChatMessageContents"" (""ChatMessageId"", ""Text"") SELECT ""Id"", :text FROM m) SELECT ""Id"" FROM m;", param: new { FromId=message.FromId, Type=message.Type, text=message.Text, Status = message.Status, RoomId=message.RoomId, Date = message.Date, IsEncrypt = message.IsEncrypt, ExternalId = message.ExternalId });
            // Returns the same instance passed in, now carrying the generated Id.
            return message;
        }


        public List<ChatMessage> Get(GetChatMessagesRequest request)
        {
            // Each filter adds one condition and, where it uses a placeholder, the matching
            // parameter, so names like startDate must agree between the two.
            List<string> requestWhere = new();
            var param = new DynamicParameters();
            if (request.Ids.FastAny())
            {
                // Ids are written into the SQL text: Ids 3 and 7 give cm."Id" IN(3,7).
                requestWhere.Add("cm.\"Id\" IN(" + string.Join(",", request.Ids) + ")");
            }

            if (request.StartDate.HasValue)
            {
                requestWhere.Add(" cm.\"Date\">=:startDate");
                param.Add("startDate", request.StartDate.Value);
            }

            if (request.EndDate.HasValue)
            {
                requestWhere.Add(" cm.\"Date\"<:EndDate");
                param.Add("EndDate", request.EndDate.Value);
            }

            if (request.UserId.HasValue)
            {
                requestWhere.Add(" cm.\"FromId\"=:UserId");
                param.Add("UserId", request.UserId);
            }

            if (request.RoomId.HasValue)
            {
                requestWhere.Add(" cm.\"RoomId\"=:RoomId");
                param.Add("RoomId", request.RoomId);
            }

            string sortRequest = @"ORDER BY cm.""Id"" DESC";
            // A null Count gives LIMIT 20; Count 50 gives LIMIT 50.
            string take = $"{request.Count ?? 20}";
            if (request.Offset is not null)
            {
                // An offset of zero or below adds no OFFSET clause.
                if (request.Offset > 0)
                {
                    sortRequest = $"{sortRequest} OFFSET {request.Offset}";
                }
            }
            // The inner joins drop any message that lacks a content row, a user or a contact; the
            // contact's Jid is aliased as FromJid.
            string sql = $@"SELECT cm.""Id"", cm.""ExternalId"", cm.""FromId"",  cm.""RoomId"",   cm.""Status"",  cm.""Date"",  cm.""IsEncrypt"",  cm.""Type"", cmc.""Text"",  c.""Jid"" as ""FromJid"" FROM public.""ChatMessages"" AS cm    INNER JOIN public.""ChatMessageContents"" AS  cmc  ON cmc.""ChatMessageId""=cm.""Id""  INNER JOIN public.""Users"" AS u  ON u.""Id""=cm.""FromId""  INNER JOIN public.""Contacts"" AS c  ON c.""Id""=u.""ContactId"" " +
 $" {SqlHelper.GetWhere(requestWhere, " AND ")}" +
 $" {sortRequest}" +
 $" LIMIT {take}";
            using IDbConnection dbConnection = this.GetConnection();
            // Dapper maps each result column onto the ChatMessage property of the same name.
            return dbConnection.Query<ChatMessage>(sql, param).ToList();
        }


        public void UpdateStatus(long id, ChatMessageStatus status, string text)
        {
            using IDbConnection dbConnection = this.GetConnection();
            // A null text leaves the stored text as it is.
            dbConnection.Execute(@"UPDATE public.""ChatMessages"" SET ""Status""= :status WHERE ""Id""=:Id; UPDATE public.""ChatMessageContents"" SET ""Text""=COALESCE(:text, ""Text"") WHERE ""ChatMessageId""=:Id; ", new { Id = id, status = status, text = text });
        }

       


    }
}
