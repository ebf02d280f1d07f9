/*
 * Records one action in a chat call: the call, group and chat-call ids, a subject id and an object
 * id, the action type and the time it happened.
 */
using System;

namespace Storage.Server.Contracts.V2.Calls
{
    public class ChatCallActionEntity
    {
        public string ChatCallId { get; set; }

        public string GroupUid { get; set; }

        public string CallUid { get; set; }

        public long SubjectId { get; set; }

        public Chat.ActionType ActionType { get; set; }

        public long ObjectId { get; set; }

        public DateTime Time { get; set; }
    }
}
