/*
 * Saves call action records and reads back either the action history or the member ids of one
 * call, both keyed by the chat call id string.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Calls
{
    public interface IChatCallsHistoryRepository
    {
        void Save(ChatCallActionEntity action);

        List<ChatCallActionEntity> GetCallHistory(string chatCallId);

        List<long> GetCallMembers(string chatCallId);
    }
}
