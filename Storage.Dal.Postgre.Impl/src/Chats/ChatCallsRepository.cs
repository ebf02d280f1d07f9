/*
 * Keeps one row per chat call in the ChatCalls table and answers lookups over it, with each method
 * opening and disposing its own connection. StartCall inserts an open row stamped with the current
 * UTC time, and either EndCall overload later fills Ended on rows that are still open. The lookups
 * by user and by participants go through ChatCallsHistory: they keep calls whose ChatCallId has
 * history rows of action type 1 or 3 for the given subjects, sort them newest first and page them
 * with SqlHelper.ExecPaging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Dal;
using Dapper;
using Storage.Server.Common.Extensions;

namespace Storage.Dal.Postgre.Impl.Chats;

public class ChatCallsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
        IChatCallsRepository
{
    public void StartCall(CallEntity call)
    {
        const string query = "INSERT INTO public.\"ChatCalls\" (\"GroupUid\", \"CallUid\", \"CallType\", " +
                       "\"Created\", \"Ended\", \"InitiatorId\", \"ChatCallId\") " +
                       "VALUES(:groupUid, :callUid, :callType, :created, NULL, :initiatorId, :chatCallId)";

        // Created comes from this process's clock, not from the entity, and Ended is written as
        // NULL so the call starts open.
        var parameters = new
        {
            chatCallId = call.ChatCallId,
            groupUid = call.GroupUid,
            callUid = call.CallUid,
            callType = (int)call.CallType,
            created = DateTime.UtcNow,
            initiatorId = call.InitiatorId
        };

        using var connection = GetConnection();
        connection.Execute(query, parameters);
    }

    public void EndCall(CallEntity call)
    {
        // The Ended IS NULL filter means only open rows change. Ending an already ended call
        // updates no rows and keeps its first end time.
        const string query = "UPDATE public.\"ChatCalls\" " +
                             "SET \"Ended\" = :ended WHERE \"GroupUid\" =:groupUid AND \"CallUid\" =:callUid AND \"Ended\" IS NULL";
        var parameters = new
        {
            ended = DateTime.UtcNow,
            groupUid = call.GroupUid,
            callUid = call.CallUid
        };

        using var connection = GetConnection();
        connection.Execute(query, parameters);
    }

    public void EndCall(string chatCallId)
    {
        // Same rule as the other overload, but the row is found by ChatCallId instead of the
        // GroupUid and CallUid pair.
        const string query = "UPDATE public.\"ChatCalls\" " +
                             "SET \"Ended\" = :ended WHERE \"ChatCallId\" = :chatCallId AND \"Ended\" IS NULL";
        var parameters = new
        {
            ended = DateTime.UtcNow,
            chatCallId = chatCallId
        };

        using var connection = GetConnection();
        connection.Execute(query, parameters);
    }

    public List<CallEntity> GetCallsByGroupUid(string groupUid)
    {
        // No ORDER BY here, so callers get the group's calls in database order.
        const string query = "SELECT \"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", " +
                       "\"InitiatorId\" , \"ChatCallId\" " +
                       "FROM public.\"ChatCalls\"  WHERE \"GroupUid\" = :groupUid";
        var parameters = new
        {
            groupUid = groupUid
        };
        using var connection = GetConnection();
        return connection.Query<CallEntity>(query, parameters).ToList();
    }

    public EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request)
    {
        // The {0} placeholder and the separate column list are both handed to SqlHelper.ExecPaging
        // together with request.Paging. Only calls in which the user has a history row of action
        // type 1 or 3 qualify.
        const string query = " SELECT {0}  FROM public.\"ChatCalls\"" +
                             "WHERE \"ChatCallId\" IN" +
                             "(SELECT \"ChatCallId\" FROM \"ChatCallsHistory\"" +
                             "WHERE \"SubjectId\" = :userId AND \"ActionType\" IN (1, 3))" +
                             " ORDER BY \"Created\" DESC";

        const string columns = "\"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", " +
                               "\"Ended\", \"InitiatorId\", \"ChatCallId\"";

        var parameters = new
        {
            userId = request.UserId
        };

        using var connection = GetConnection();
        return SqlHelper
            .ExecPaging<CallEntity>(request.Paging, columns, query, connection, parameters);
    }

    public EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request)
    {
        using var connection = GetConnection();
        var parameters = new DynamicParameters();
        // The distinct user ids are joined with commas and written straight into the IN list of
        // the statement text, so the DynamicParameters object carries no values. For ids 5, 7, 5
        // the list becomes "5,7".
        var ids = string.Join(",", request.UserIds.Distinct());

        const string columns = "\"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", " +
                               "\"InitiatorId\", \"ChatCallId\"";

        var query = " SELECT {0} FROM public.\"ChatCalls\"" +
                    " WHERE \"ChatCallId\" IN" +
                    " (SELECT \"ChatCallId\" FROM public.\"ChatCallsHistory\"" +
                    " WHERE \"SubjectId\" IN (" +
                    ids +
                    ") AND \"ActionType\" IN (1, 3))" +
                    " ORDER BY \"Created\" DESC";

        return SqlHelper
            .ExecPaging<CallEntity>(request.Paging, columns, query, connection, parameters);
    }
}
