/*
 * Records and reads the action log of chat calls in the ChatCallsHistory table through Dapper,
 * taking a fresh connection from RepositoryBase in each method and disposing it on return. Save
 * writes one row at a time. The readers return either the full log of one ChatCallId or only the
 * distinct subjects whose actions have type 1 or 3.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

public class ChatCallsHistoryRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
        IChatCallsHistoryRepository
{
    public void Save(ChatCallActionEntity action)
    {
        var query = "INSERT INTO public.\"ChatCallsHistory\" (\"GroupUid\", \"CallUid\", \"SubjectId\", " +
                    "\"ActionType\", \"ObjectId\", \"Time\", \"ChatCallId\")" +
                    "VALUES (:groupUid, :callUid, :subjectId, :actionType, :objectId, :time, :chatCallId)";

        // ActionType is stored as its integer value, so the column holds the enum's number rather
        // than its name.
        var dbParameters = new
        {
            chatCallId = action.ChatCallId,
            groupUid = action.GroupUid,
            callUid = action.CallUid,
            subjectId = action.SubjectId,
            actionType = (int)action.ActionType,
            objectId = action.ObjectId,
            time = action.Time,
        };

        using var connection = GetConnection();
        connection.Execute(query, dbParameters);
    }

    public List<ChatCallActionEntity> GetCallHistory(string chatCallId)
    {
        // The statement has no ORDER BY, so the actions come back in whatever order the database
        // yields them.
        var query = $"SELECT \"GroupUid\", \"CallUid\", \"SubjectId\", " +
                    "\"ActionType\", \"ObjectId\", \"Time\", \"ChatCallId\" " +
                    "FROM public.\"ChatCallsHistory\" " +
                    $"WHERE \"ChatCallId\" = :{nameof(chatCallId)}";

        var parameters = new
        {
            chatCallId
        };

        using var connection = GetConnection();
        return connection.Query<ChatCallActionEntity>(query, parameters).ToList();
    }

    public List<long> GetCallMembers(string chatCallId)
    {
        // nameof(chatCallId) renders the placeholder as :chatCallId, matching the anonymous
        // parameter below. DISTINCT makes a subject with several qualifying rows appear once.
        const string query = $"SELECT DISTINCT \"SubjectId\" " +
                             "FROM public.\"ChatCallsHistory\" " +
                             $"WHERE \"ChatCallId\" = :{nameof(chatCallId)} AND \"ActionType\" in (1,3) ";

        var parameters = new
        {
            chatCallId
        };

        using var connection = GetConnection();
        return connection.Query<long>(query, parameters).ToList();
    }
}
