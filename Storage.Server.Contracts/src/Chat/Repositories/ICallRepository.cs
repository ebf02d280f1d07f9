/*
 * Call storage: Start takes a call, Stop takes a user id and a group uid; lookups return a user's
 * incoming calls, all calls keyed by string, or idle calls for a date.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface ICallRepository
    {
        void Start(ChatCallInfo call);

        void Stop(long userId, string groupUid);

        List<ChatCallInfo> GetIncoming(long userId);

        Dictionary<string, List<ChatCallInfo>> GetAllCalls();

        List<ChatCallInfo> GetIdleCalls(DateTime redDate);
    }
}
