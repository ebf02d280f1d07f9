/*
 * Stores chat messages in SQL Server through Dapper, splitting each message into a header row in
 * ChatMessages and a text row in ChatMessageContents keyed by the message id. Save inserts both
 * rows in one batch and writes the new id back onto the passed message. Get builds a filtered,
 * newest-first page joined to the sender's contact. UpdateStatus changes the status and, when
 * given, the text. Each method opens its own connection from the base class and disposes it on
 * return.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Chats;

public sealed class ChatMessageRepository : RepositoryBase, IChatMessageRepository
{
    #region Constructor

    public ChatMessageRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    #endregion

    #region Save

    public ChatMessage Save(ChatMessage message)
    {
        // The batch captures the header's identity in @id so the content row can reference it, and
        // the final select returns that id as the scalar result.
        var query = $@"DECLARE @id bigint; 
		INSERT INTO [dbo].[ChatMessages]
           ([FromId], 
            [RoomId], 
            [Status], 
            [Date], 
            [IsEncrypt], 
            [Type],[ExternalId])
           VALUES(@FromId, 
            @RoomId, 
            @Status, 
            @Date, 
            @IsEncrypt, 
            @Type,@ExternalId); select @id=@@identity; 

         INSERT INTO [dbo].[ChatMessageContents]
           ([ChatMessageId], 
            [Text])
           VALUES(@id, 
            @text
            ); select @id";
        using var connection = GetConnection();

        // The anonymous member is named text so it binds to @text; the other members bind by
        // property name.
        message.Id = connection.ExecuteScalar<long>(query, new
        {
            message.FromId,
            message.Type,
            text = message.Text,
            message.Status,
            message.RoomId,
            message.Date,
            message.IsEncrypt,
            message.ExternalId
        }, commandType: CommandType.Text);

        return message;
    }

    #endregion

    public List<ChatMessage> Get(GetChatMessagesRequest request)
    {
        // Each filter that is set adds one clause and, except for Ids, a matching parameter; the
        // clauses go to GetWhere with " AND " as the separator.
        var wheres = new List<string>();
        var parameters = new DynamicParameters();
        if (request.Ids.FastAny())
        {
            // Ids are written into the SQL text as a comma-separated list, so ids 3 and 7 give
            // cm.Id IN(3,7).
            wheres.Add($"cm.Id IN({string.Join(",", request.Ids)})");
        }

        if (request.StartDate != null)
        {
            wheres.Add(" cm.[Date]>=@startDate");
            parameters.Add("startDate", request.StartDate.Value);
        }

        if (request.EndDate != null)
        {
            // StartDate is inclusive and EndDate exclusive, so consecutive ranges do not overlap.
            wheres.Add(" cm.[Date]<@EndDate");
            parameters.Add("EndDate", request.EndDate.Value);
        }


        if (request.UserId != null)
        {
            wheres.Add(" cm.[FromId]=@UserId");
            parameters.Add("UserId", request.UserId);
        }

        if (request.RoomId != null)
        {
            wheres.Add(" cm.[RoomId]=@RoomId");
            parameters.Add("RoomId", request.RoomId);
        }

        var order = "ORDER BY cm.Id DESC";
        // Count defaults to 20. With Offset 40 and no Count, TOP is dropped and the query ends
        // with OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY. A null or zero Offset keeps TOP 20.
        var top = $"TOP {request.Count ?? 20}";
        if (request.Offset != null)
        {
            if (request.Offset.Value > 0)
            {
                order = $"{order} OFFSET {request.Offset.Value} ROWS FETCH NEXT {request.Count ?? 20} ROWS ONLY";
                top = string.Empty;
            }
        }

        // The inner joins drop any message that lacks a content row, a sender user or that user's
        // contact. FromJid comes from the contact.
        string query = $@"SELECT {top} cm.[Id], cm.[ExternalId], cm.[FromId], 
            cm.[RoomId], 
            cm.[Status], 
            cm.[Date], 
            cm.[IsEncrypt], 
            cm.[Type],
			cmc.[Text],  c.Jid as FromJid
		  FROM [dbo].[ChatMessages] cm with(nolock) 
			INNER JOIN [dbo].[ChatMessageContents] cmc with(nolock) ON cmc.[ChatMessageId]=cm.Id
			INNER JOIN [dbo].[Users] u with(nolock) ON u.[Id]=cm.[FromId]
			INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
			{wheres.GetWhere(" AND ")} {order}";

        using var connection = GetConnection();
        return connection.Query<ChatMessage>(query, parameters, commandType: CommandType.Text).ToList();
    }

    public void UpdateStatus(long id, ChatMessageStatus status, string? text)
    {
        // A null text leaves the stored content unchanged.
        var query = $@"UPDATE [dbo].[ChatMessages]
             SET [Status]= @status
             WHERE [Id]=@Id;
             IF @text IS NOT NULL
                 UPDATE [dbo].[ChatMessageContents] SET [Text]=@text WHERE [ChatMessageId]=@Id;
			";

        using var connection = GetConnection();

        connection.ExecuteScalar<long>(query, new { id, status, text }, commandType: CommandType.Text);
    }
}
